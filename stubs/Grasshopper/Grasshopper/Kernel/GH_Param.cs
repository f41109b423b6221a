// Stand-in for Grasshopper (stubs/Grasshopper): parameters, the typed data holders on a component's inputs and
// outputs. Data is kept flat (one branch), which is what item and list access see.
using System;
using System.Collections.Generic;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    public interface IGH_Param
    {
        string Name { get; }

        string NickName { get; }

        GH_ParamAccess Access { get; }

        bool Optional { get; set; }

        Type Type { get; }

        /// <summary>The items the last solution collected or produced (null entries are empty items).</summary>
        IList<IGH_Goo?> VolatileData { get; }

        /// <summary>Turns a value into this parameter's item type (the value itself, or through the item's CastFrom).</summary>
        bool TryConvert(object? value, out IGH_Goo? goo);
    }

    public abstract class GH_Param<T> : GH_ActiveObject, IGH_Param
        where T : class, IGH_Goo
    {
        public GH_Param(string name, string nickname, string description, string category, string subCategory, GH_ParamAccess access)
            : base(name, nickname, description, category, subCategory)
        {
            Access = access;
        }

        public GH_ParamAccess Access { get; }

        public bool Optional { get; set; }

        public Type Type => typeof(T);

        public IList<IGH_Goo?> VolatileData { get; } = new List<IGH_Goo?>();

        public virtual bool TryConvert(object? value, out IGH_Goo? goo)
        {
            goo = null;
            switch (value)
            {
                case null:
                    return true;
                case T item:
                    goo = item;
                    return true;
            }

            var created = (T)Activator.CreateInstance(typeof(T))!;
            if (created.CastFrom(value))
            {
                goo = created;
                return true;
            }

            return false;
        }
    }
}
