/*
 * Grasshopper goo wrapper around a ZalsavexBoard, valid only while it holds a non-null board. It
 * converts from a board or from another wrapper, and to either of these types.
 */
using System;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Zalsavex.Plugin.VisualProgramming.Parameters;

namespace Zalsavex.Plugin.Grasshopper.Parameters
{
  public sealed class GH_Board : GH_Goo<ZalsavexBoard>
  {
    public GH_Board()
    {
      m_value = null;
    }

    public GH_Board(ZalsavexBoard internal_data)
      : base(internal_data)
    {
    }

    public override bool IsValid => Value != null;

    public override string TypeName => "Board";

    public override string TypeDescription => "Zalsavex board";

    public static implicit operator ZalsavexBoard(GH_Board d)
    {
      return d.Value;
    }

    /// <summary>
    /// Returns a new wrapper around the same Value, and the board itself is not cloned here.
    /// </summary>
    public override IGH_Goo Duplicate()
    {
      return new GH_Board(Value);
    }

    public override string ToString()
    {
      return Value == null ? VisualProgramming.Resources.UIStrings_VP.NullBoardParameter : Value.ToString();
    }

    public override bool CastFrom(object source)
    {
      var data = source switch
      {
        ZalsavexBoard board => board,
        GH_Board goo when goo.Value is ZalsavexBoard value => value,
        _ => null,
      };

      // Unsupported sources, including a wrapper that holds null, leave Value unchanged and return
      // false.
      if (data != null)
        Value = data;

      return data != null;
    }

    public override bool CastTo<Q>(ref Q target)
    {
      var data = typeof(Q) switch
      {
        Type type when type == typeof(GH_Board) => (Q)(object)new GH_Board(Value),
        Type type when type == typeof(ZalsavexBoard) => (Q)(object)Value,
        _ => default
      };

      // With a null Value, a ZalsavexBoard target is left unwritten and false is returned, while a
      // GH_Board target still gets a new empty wrapper.
      if (data != null)
        target = data;

      return data != null;
    }
  }
}
