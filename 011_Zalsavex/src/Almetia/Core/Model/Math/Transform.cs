using System.Collections.Generic;

namespace Almetia.Core.Model.Math
{
    /// <summary>
    /// A placement transform held as matrix rows. It has no id of its own and travels with the
    /// object that holds it.
    /// </summary>
    public class Transform : AAlmetiaObjectBase
    {
        public IList<IList<double>> TransformMatrix { get; set; }
    }
}
