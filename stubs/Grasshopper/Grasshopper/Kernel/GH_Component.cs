// Stand-in for Grasshopper (stubs/Grasshopper): a component, with the kernel's part in solving it. A solution clears
// the outputs and messages, skips the component when a required input has no data ("failed to collect data"), then
// calls SolveInstance once per iteration (the longest item-access input; list inputs are whole in every iteration),
// then AfterSolveInstance.
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Parameters;

namespace Grasshopper.Kernel
{
    public abstract class GH_Component : GH_ActiveObject
    {
        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
            Params = new GH_ComponentParamServer();
            RegisterInputParams(new GH_InputParamManager(this));
            RegisterOutputParams(new GH_OutputParamManager(this));
        }

        public GH_ComponentParamServer Params { get; }

        /// <summary>The short text shown under the component.</summary>
        public string Message { get; set; } = string.Empty;

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);

        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);

        protected abstract void SolveInstance(IGH_DataAccess DA);

        protected virtual void AfterSolveInstance()
        {
        }

        /// <summary>Runs one solution of this component on the data its inputs hold.</summary>
        public void ComputeData()
        {
            foreach (var output in Params.Output)
            {
                output.VolatileData.Clear();
            }

            ClearRuntimeMessages();
            if (Locked)
            {
                return;
            }

            var missing = Params.Input.FirstOrDefault(p => !p.Optional && p.VolatileData.Count == 0);
            if (missing != null)
            {
                AddKernelMessage(GH_RuntimeMessageLevel.Warning, $"Input parameter {missing.NickName} failed to collect data");
                return;
            }

            SolveIterations(IterationCount());
            AfterSolveInstance();
        }

        private protected virtual void SolveIterations(int iterations)
        {
            for (var i = 0; i < iterations; i++)
            {
                SolveInstance(new GH_DataAccess(this, i));
            }
        }

        private protected void SolveOnce(int iteration) => SolveInstance(new GH_DataAccess(this, iteration));

        /// <summary>
        /// The iteration count here is the largest item count among item-access inputs, since
        /// inputs hold flat lists. Grasshopper instead matches data trees branch by branch, by
        /// longest list by default. For example, item inputs holding 3 and 5 items give 5
        /// iterations here, and no item inputs give 1.
        /// </summary>
        private int IterationCount() =>
            Math.Max(1, Params.Input.Where(p => p.Access == GH_ParamAccess.item).Select(p => p.VolatileData.Count).DefaultIfEmpty(1).Max());

        /// <summary>Adds parameters to one side of a component (inputs or outputs).</summary>
        public abstract class GH_ParamManager
        {
            private readonly List<IGH_Param> parameters;

            private protected GH_ParamManager(List<IGH_Param> parameters) => this.parameters = parameters;

            public int ParamCount => parameters.Count;

            public IGH_Param this[int index] => parameters[index];

            public int AddParameter(IGH_Param parameter)
            {
                parameters.Add(parameter);
                return parameters.Count - 1;
            }

            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access) =>
                AddParameter(new Param_Boolean(name, nickname, description, access));
        }

        public class GH_InputParamManager : GH_ParamManager
        {
            internal GH_InputParamManager(GH_Component owner)
                : base(owner.Params.Input)
            {
            }

            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) =>
                AddParameter(new Param_String(name, nickname, description, access));

            public int AddGeometryParameter(string name, string nickname, string description, GH_ParamAccess access) =>
                AddParameter(new Param_Geometry(name, nickname, description, access));

            public int AddTransformParameter(string name, string nickname, string description, GH_ParamAccess access) =>
                AddParameter(new Param_Transform(name, nickname, description, access));
        }

        public class GH_OutputParamManager : GH_ParamManager
        {
            internal GH_OutputParamManager(GH_Component owner)
                : base(owner.Params.Output)
            {
            }
        }
    }

    public sealed class GH_ComponentParamServer
    {
        public List<IGH_Param> Input { get; } = new();

        public List<IGH_Param> Output { get; } = new();
    }
}
