// Stand-in for Grasshopper (stubs/Grasshopper): the data items ("goo") that flow through parameters, their casts, and
// the plain text and boolean items.
using System;
using System.Globalization;

namespace Grasshopper.Kernel.Types
{
    /// <summary>
    /// Grasshopper's IGH_Goo also declares IsValid, TypeDescription, Duplicate and serialization
    /// members. This stub's interface has only TypeName and the two casts, so code holding an
    /// IGH_Goo reaches nothing more.
    /// </summary>
    public interface IGH_Goo
    {
        string TypeName { get; }

        bool CastFrom(object source);

        bool CastTo<T>(out T target);
    }

    public abstract class GH_Goo<T> : IGH_Goo
    {
        protected T m_value = default!;

        protected GH_Goo()
        {
        }

        protected GH_Goo(T internal_data)
        {
            m_value = internal_data;
        }

        public virtual T Value
        {
            get => m_value;
            set => m_value = value;
        }

        public abstract bool IsValid { get; }

        public abstract string TypeName { get; }

        public abstract string TypeDescription { get; }

        public abstract IGH_Goo Duplicate();

        public override string ToString() => m_value?.ToString() ?? "<null>";

        public virtual bool CastFrom(object source) => false;

        public virtual bool CastTo<Q>(ref Q target) => false;

        bool IGH_Goo.CastTo<Q>(out Q target)
        {
            target = default!;
            return CastTo(ref target);
        }
    }

    public sealed class GH_String : GH_Goo<string>
    {
        public GH_String() => m_value = string.Empty;

        public GH_String(string value) : base(value)
        {
        }

        public override bool IsValid => m_value != null;

        public override string TypeName => "Text";

        public override string TypeDescription => "A line of text";

        public override IGH_Goo Duplicate() => new GH_String(m_value);

        public override bool CastFrom(object source)
        {
            switch (source)
            {
                case string text:
                    m_value = text;
                    return true;
                case IGH_Goo goo when goo.CastTo(out string text):
                    m_value = text;
                    return true;
                case IFormattable formattable:
                    m_value = formattable.ToString(null, CultureInfo.InvariantCulture);
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// This stub's text casts only to string and, through bool.TryParse, to bool. Grasshopper's
        /// GH_String also casts to numbers and other types.
        /// </summary>
        public override bool CastTo<Q>(ref Q target)
        {
            if (typeof(Q).IsAssignableFrom(typeof(string)))
            {
                target = (Q)(object)m_value;
                return true;
            }

            if (typeof(Q).IsAssignableFrom(typeof(bool)) && bool.TryParse(m_value, out var flag))
            {
                target = (Q)(object)flag;
                return true;
            }

            return false;
        }
    }

    public sealed class GH_Boolean : GH_Goo<bool>
    {
        public GH_Boolean()
        {
        }

        public GH_Boolean(bool value) : base(value)
        {
        }

        public override bool IsValid => true;

        public override string TypeName => "Boolean";

        public override string TypeDescription => "A true or false value";

        public override IGH_Goo Duplicate() => new GH_Boolean(m_value);

        public override string ToString() => m_value ? "True" : "False";

        public override bool CastFrom(object source)
        {
            switch (source)
            {
                case bool flag:
                    m_value = flag;
                    return true;
                case string text when bool.TryParse(text.Trim(), out var parsed):
                    m_value = parsed;
                    return true;
                case IGH_Goo goo when goo.CastTo(out bool flag):
                    m_value = flag;
                    return true;
                default:
                    return false;
            }
        }

        public override bool CastTo<Q>(ref Q target)
        {
            if (typeof(Q).IsAssignableFrom(typeof(bool)))
            {
                target = (Q)(object)m_value;
                return true;
            }

            if (typeof(Q) == typeof(string))
            {
                target = (Q)(object)ToString();
                return true;
            }

            return false;
        }
    }
}
