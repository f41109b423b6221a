// Stand-in for Grasshopper (stubs/Grasshopper): a document that solves its components. An object that expires itself
// with recompute during a solution gets another solution once the running one has ended, as on Grasshopper's canvas.
using System;
using System.Collections.Generic;

namespace Grasshopper.Kernel
{
    public sealed class GH_Document
    {
        private readonly Queue<GH_DocumentObject> scheduled = new();
        private readonly object gate = new();

        /// <summary>How many solutions ran since the document was made.</summary>
        public int SolutionCount { get; private set; }

        public void AddObject(GH_DocumentObject documentObject) => documentObject.Document = this;

        /// <summary>Asks for another solution of the object (ExpireSolution with recompute).</summary>
        public void ScheduleSolution(GH_DocumentObject documentObject)
        {
            lock (gate)
            {
                if (!scheduled.Contains(documentObject))
                {
                    scheduled.Enqueue(documentObject);
                }
            }
        }

        /// <summary>
        /// Solves the component, then the solutions asked for meanwhile, until none is left; between solutions
        /// <paramref name="idle"/> runs (the host's UI-thread queue).
        /// </summary>
        public void NewSolution(GH_Component component, Action? idle = null, int maxSolutions = 16)
        {
            Solve(component);
            for (var i = 1; i < maxSolutions; i++)
            {
                idle?.Invoke();
                GH_DocumentObject? next;
                lock (gate)
                {
                    if (!scheduled.TryDequeue(out next))
                    {
                        return;
                    }
                }

                if (next is GH_Component again)
                {
                    Solve(again);
                }
            }
        }

        private void Solve(GH_Component component)
        {
            SolutionCount++;
            component.ComputeData();
        }
    }
}
