// Stand-in for Grasshopper (stubs/Grasshopper): the data access a component gets in SolveInstance. Reading converts
// the input items to the type asked for (the item itself, its CastTo, or the asked goo type's CastFrom); writing
// converts values to the output parameter's item type. Failed conversions become runtime errors, as in Grasshopper.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    /// <summary>
    /// Grasshopper's IGH_DataAccess also has overloads that find parameters by name, plus data tree
    /// access; this stub has only index-based item and list access over one flat branch.
    /// </summary>
    public interface IGH_DataAccess
    {
        int Iteration { get; }

        bool GetData<T>(int index, ref T destination);

        bool GetDataList<T>(int index, List<T> list);

        bool SetData(int paramIndex, object? data);

        bool SetDataList(int paramIndex, IEnumerable? data);
    }

    internal sealed class GH_DataAccess : IGH_DataAccess
    {
        private readonly GH_Component component;

        internal GH_DataAccess(GH_Component component, int iteration)
        {
            this.component = component;
            Iteration = iteration;
        }

        public int Iteration { get; }

        public bool GetData<T>(int index, ref T destination)
        {
            var param = component.Params.Input[index];
            var items = param.VolatileData;
            if (items.Count == 0)
            {
                return false;
            }

            var goo = items[Math.Min(Iteration, items.Count - 1)];
            if (goo == null || !Convert(param, goo, out T value))
            {
                return false;
            }

            destination = value;
            return true;
        }

        public bool GetDataList<T>(int index, List<T> list)
        {
            var param = component.Params.Input[index];
            if (param.VolatileData.Count == 0)
            {
                return false;
            }

            foreach (var goo in param.VolatileData)
            {
                if (goo == null)
                {
                    list.Add(default!);
                }
                else if (Convert(param, goo, out T value))
                {
                    list.Add(value);
                }
            }

            return true;
        }

        public bool SetData(int paramIndex, object? data)
        {
            var param = component.Params.Output[paramIndex];
            if (!param.TryConvert(data, out var goo))
            {
                component.AddKernelMessage(GH_RuntimeMessageLevel.Error,
                    $"Output parameter {param.NickName}: data conversion failed from {data!.GetType().Name} to {param.Type.Name}");
                return false;
            }

            param.VolatileData.Add(goo);
            return true;
        }

        public bool SetDataList(int paramIndex, IEnumerable? data) =>
            data == null || data.Cast<object?>().ToList().All(item => SetData(paramIndex, item));

        private bool Convert<T>(IGH_Param param, IGH_Goo goo, out T value)
        {
            value = default!;
            if (goo is T direct)
            {
                value = direct;
                return true;
            }

            if (goo.CastTo(out T cast))
            {
                value = cast;
                return true;
            }

            if (typeof(IGH_Goo).IsAssignableFrom(typeof(T)) && !typeof(T).IsAbstract && !typeof(T).IsInterface)
            {
                var target = (IGH_Goo)Activator.CreateInstance(typeof(T))!;
                if (target.CastFrom(goo))
                {
                    value = (T)target;
                    return true;
                }
            }

            component.AddKernelMessage(GH_RuntimeMessageLevel.Error,
                $"Input parameter {param.NickName}: data conversion failed from {goo.TypeName} to {typeof(T).Name}");
            return false;
        }
    }
}
