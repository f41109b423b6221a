// Stand-in for Revit's UI API (RevitAPIUI): ribbon tabs, panels and buttons, and dockable panes.
// The ribbon is a list the host prints and presses buttons from; panes are kept with their shown state.
// Written from the add-in's calls only.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Autodesk.Revit.UI
{
    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public string Text { get; set; } = string.Empty;
        public string ToolTip { get; set; } = string.Empty;
    }

    public class PushButtonData : RibbonItemData
    {
        /// <summary>
        /// assemblyName is dropped here, while Revit's PushButtonData keeps it as AssemblyName and
        /// loads the command class from that assembly.
        /// </summary>
        public PushButtonData(string name, string text, string assemblyName, string className)
            : base(name)
        {
            Text = text;
            ClassName = className;
        }

        public string ClassName { get; set; }
        public string AvailabilityClassName { get; set; } = string.Empty;
    }

    public abstract class RibbonItem
    {
        protected RibbonItem(string name, string itemText, string toolTip)
        {
            Name = name;
            ItemText = itemText;
            ToolTip = toolTip;
        }

        public string Name { get; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
    }

    public class RibbonButton : RibbonItem
    {
        protected RibbonButton(string name, string itemText, string toolTip)
            : base(name, itemText, toolTip)
        {
        }

        public ImageSource? Image { get; set; }
        public ImageSource? LargeImage { get; set; }
    }

    public class PushButton : RibbonButton
    {
        internal PushButton(PushButtonData data)
            : base(data.Name, data.Text, data.ToolTip)
        {
            ClassName = data.ClassName;
            AvailabilityClassName = data.AvailabilityClassName;
        }

        public string ClassName { get; }
        public string AvailabilityClassName { get; set; }
    }

    public class RibbonPanel
    {
        private readonly List<RibbonItem> items = new();

        internal RibbonPanel(string tabName, string name)
        {
            TabName = tabName;
            Name = name;
        }

        internal string TabName { get; }
        public string Name { get; }

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            if (items.Any(i => i.Name == itemData.Name))
            {
                throw new Exceptions.ArgumentException($"The panel already has an item named \"{itemData.Name}\".");
            }

            // Revit's panels also take other item kinds, such as pulldown and split buttons; this
            // stub throws for any data other than PushButtonData.
            RibbonItem item = itemData switch
            {
                PushButtonData data => new PushButton(data),
                _ => throw new Exceptions.ArgumentException("Only push buttons are supported by the stand-in."),
            };
            items.Add(item);
            return item;
        }

        public IList<RibbonItem> GetItems() => items.ToList();
    }

    public class DockablePaneId
    {
        public DockablePaneId(Guid guid)
        {
            Guid = guid;
        }

        public Guid Guid { get; }
        public override bool Equals(object? obj) => obj is DockablePaneId other && other.Guid == Guid;
        public override int GetHashCode() => Guid.GetHashCode();
        public static bool operator ==(DockablePaneId? left, DockablePaneId? right) => left is null ? right is null : left.Equals(right);
        public static bool operator !=(DockablePaneId? left, DockablePaneId? right) => !(left == right);
    }

    public class DockablePaneState
    {
        public int MinimumWidth { get; set; }
    }

    public class DockablePaneProviderData
    {
        public FrameworkElement? FrameworkElement { get; set; }
        public DockablePaneState InitialState { get; set; } = new();
    }

    public interface IDockablePaneProvider
    {
        void SetupDockablePane(DockablePaneProviderData data);
    }

    /// <summary>A registered pane. Panes exist once the application has initialized; Show/Hide raise DockableFrameVisibilityChanged.</summary>
    public class DockablePane
    {
        private readonly StandIn.RevitSession.Pane pane;

        public DockablePane(DockablePaneId id)
        {
            pane = StandIn.RevitSession.FindPane(id) ?? throw new Exceptions.InvalidOperationException("The pane is not registered.");
        }

        public bool IsShown() => pane.Shown;
        public void Show() => pane.SetShown(true);
        public void Hide() => pane.SetShown(false);

        public static bool PaneIsRegistered(DockablePaneId id) => StandIn.RevitSession.FindPane(id) != null;
        public static bool PaneExists(DockablePaneId id) => StandIn.RevitSession.FindPane(id)?.Exists == true;
    }
}
