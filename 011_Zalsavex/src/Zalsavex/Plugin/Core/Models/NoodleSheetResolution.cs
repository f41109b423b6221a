using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalsavex.Plugin.Core.Models;

/// <summary>
/// One entry of the sheet resolution list in the panel: the enum name the panel sends back in
/// noodleSheetResolutionChangeEvent, and its label, e.g. "DPI_150" shown as "150 DPI".
/// </summary>
public class NoodleSheetResolution
{
    public static IReadOnlyList<NoodleSheetResolution> SheetResolutions { get; } =
        Enum.GetValues<SheetResolution>().Select(r => new NoodleSheetResolution(r)).ToList();

    public NoodleSheetResolution(SheetResolution resolution)
    {
        Value = resolution.ToString();
        Label = $"{Value.Substring(Value.IndexOf('_') + 1)} DPI";
    }

    public string Value { get; }

    public string Label { get; }
}
