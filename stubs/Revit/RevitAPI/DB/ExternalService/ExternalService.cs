// Stand-in for Revit's API (RevitAPI): external services (servers registered with a service) and the temporary
// in-canvas graphics (DB namespace) a server answers clicks for. The stand-in keeps the controls; it draws nothing.
// Written from the add-in's calls only.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.ExternalService
{
    public class ExternalServiceId
    {
        internal ExternalServiceId(Guid guid)
        {
            Guid = guid;
        }

        public Guid Guid { get; }
        public override bool Equals(object? obj) => obj is ExternalServiceId other && other.Guid == Guid;
        public override int GetHashCode() => Guid.GetHashCode();
    }

    public static class ExternalServices
    {
        public static class BuiltInExternalServices
        {
            public static ExternalServiceId TemporaryGraphicsHandlerService { get; } = new(new Guid("00000000-0000-0000-0000-000000000001"));
        }
    }

    public interface IExternalServer
    {
        string GetDescription();
        string GetName();
        Guid GetServerId();
        ExternalServiceId GetServiceId();
        string GetVendorId();
    }

    public abstract class ExternalService
    {
        internal ExternalService(ExternalServiceId serviceId)
        {
            ServiceId = serviceId;
        }

        internal ExternalServiceId ServiceId { get; }

        /// <summary>
        /// This stub only checks that the server names this service and keeps no servers; Revit
        /// also registers the server with the service.
        /// </summary>
        public void AddServer(IExternalServer server)
        {
            if (!server.GetServiceId().Equals(ServiceId))
            {
                throw new Exceptions.ArgumentException("The server does not belong to this service.");
            }
        }
    }

    public class MultiServerService : ExternalService
    {
        internal MultiServerService(ExternalServiceId serviceId) : base(serviceId)
        {
        }

        /// <summary>
        /// Empty in this stub, so no server becomes active; Revit makes the listed servers the
        /// active ones.
        /// </summary>
        public void SetActiveServers(IList<Guid> serverIds)
        {
        }
    }

    public static class ExternalServiceRegistry
    {
        private static readonly List<ExternalService> Services = new()
        {
            new MultiServerService(ExternalServices.BuiltInExternalServices.TemporaryGraphicsHandlerService),
        };

        public static ExternalService? GetService(ExternalServiceId serviceId) => Services.FirstOrDefault(s => s.ServiceId.Equals(serviceId));
    }


}

namespace Autodesk.Revit.DB
{
    using Autodesk.Revit.DB.ExternalService;

    public interface ITemporaryGraphicsHandler : IExternalServer
    {
        void OnClick(TemporaryGraphicsCommandData data);
    }

    public class InCanvasControlData
    {
        /// <summary>
        /// This stub drops the position; Revit's control data keeps it.
        /// </summary>
        public InCanvasControlData(string imagePath, XYZ position)
        {
            ImagePath = imagePath;
        }

        public string ImagePath { get; set; }
    }

    public class TemporaryGraphicsCommandData
    {
        /// <summary>
        /// Always 0 in this stub; in Revit it is the index of the control that was clicked.
        /// </summary>
        public int Index { get; }
    }

    /// <summary>The in-canvas controls of one document, by index.</summary>
    public class TemporaryGraphicsManager
    {
        private static readonly Dictionary<Document, TemporaryGraphicsManager> Managers = new();
        private readonly Dictionary<int, (InCanvasControlData Data, ElementId ViewId, bool Visible)> controls = new();
        private int nextIndex;

        public static TemporaryGraphicsManager GetTemporaryGraphicsManager(Document document)
        {
            lock (Managers)
            {
                if (!Managers.TryGetValue(document, out var manager))
                {
                    Managers[document] = manager = new TemporaryGraphicsManager();
                }

                return manager;
            }
        }

        public int AddControl(InCanvasControlData data, ElementId viewId)
        {
            RequireImage(data);
            controls[nextIndex] = (data, viewId, true);
            return nextIndex++;
        }

        public void UpdateControl(int index, InCanvasControlData data)
        {
            RequireImage(data);
            var control = Get(index);
            controls[index] = (data, control.ViewId, control.Visible);
        }

        public void RemoveControl(int index)
        {
            Get(index);
            controls.Remove(index);
        }

        public void SetVisibility(int index, bool visible)
        {
            var control = Get(index);
            controls[index] = (control.Data, control.ViewId, visible);
        }

        private static void RequireImage(InCanvasControlData data)
        {
            if (!System.IO.File.Exists(data.ImagePath))
            {
                throw new Exceptions.ArgumentException($"The control's image {data.ImagePath} does not exist.");
            }
        }

        private (InCanvasControlData Data, ElementId ViewId, bool Visible) Get(int index) =>
            controls.TryGetValue(index, out var control) ? control : throw new Exceptions.ArgumentException($"No temporary graphics control with index {index}.");
    }
}
