/*
 * Declares a hidden Grasshopper parameter that carries projects, along with the goo wrapper it
 * holds. GH_Project wraps a ZalsavexProject and is valid only when that value is non-null. It
 * accepts a ZalsavexProject, an Almetia Project or another GH_Project, and an Almetia Project is
 * wrapped in ZalsavexProjectWrapper and then ZalsavexProject. Conversion out is offered to
 * GH_Project and ZalsavexProject.
 */
using System;
using Almetia.Core.Model;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Zalsavex.Plugin.VisualProgramming.Parameters;
using Zalsavex.Plugin.VisualProgramming.Resources;
using Zalsavex.Plugin.VisualProgramming.Wrappers;

namespace Zalsavex.Plugin.Grasshopper.Parameters
{
  public class ProjectParam : GH_Param<GH_Project>
  {
    /// <summary>
    /// Places the parameter under the "Zalsavex" category and the "Params" subcategory, and
    /// GH_Exposure.hidden keeps it off the toolbar.
    /// </summary>
    public ProjectParam(string name, string nickname, string description, GH_ParamAccess access)
      : base(name, nickname, description, "Zalsavex", "Params", access)
    {
    }

    public override GH_Exposure Exposure => GH_Exposure.hidden;

    public override Guid ComponentGuid => GlobalIdentifiers.ProjectParameterGuid;
  }

  public sealed class GH_Project : GH_Goo<ZalsavexProject>
  {
    /// <summary>
    /// Leaves the value null, so IsValid is false until a value is cast in.
    /// </summary>
    public GH_Project()
    {
      m_value = null;
    }

    public GH_Project(ZalsavexProject internal_data)
      : base(internal_data)
    {
    }

    // This constructor is used internally to wrap the project object from API.
    internal GH_Project(Project almetiaProject)
      : base(new ZalsavexProject(new ZalsavexProjectWrapper(almetiaProject)))
    {
    }

    public override bool IsValid => Value != null;

    public override string TypeName => "Project";

    public override string TypeDescription => "Zalsavex project";

    public override IGH_Goo Duplicate()
    {
      return new GH_Project(Value);
    }

    public override string ToString()
    {
      return Value == null ? UIStrings_VP.NullProjectParameter : Value.ToString();
    }

    public override bool CastFrom(object source)
    {
      var data = source switch
      {
        ZalsavexProject project => project,
        Project almetiaProject => new ZalsavexProject(new ZalsavexProjectWrapper(almetiaProject)),
        GH_Project goo when goo.Value is ZalsavexProject value => value,
        _ => null,
      };

      if (data != null)
        Value = data;

      // A GH_Project that holds null, or any other source type, returns false without touching
      // Value.
      return data != null;
    }

    public override bool CastTo<Q>(ref Q target)
    {
      var data = typeof(Q) switch
      {
        Type type when type == typeof(GH_Project) => (Q)(object)new GH_Project(Value),
        Type type when type == typeof(ZalsavexProject) => (Q)(object)Value,
        _ => default
      };

      // A null Value makes a ZalsavexProject cast fail, whereas a GH_Project target receives a new
      // wrapper around null.
      if (data != null)
        target = data;

      return data != null;
    }
  }
}
