/*
 * Defines the Revit schema blocks used by the external properties types: element identity with a
 * Guid version, a geometry symbol id, per-view category data with a detail level, a sheet instance
 * row index, and sheet geometry stored as flat double arrays.
 */
using System;
using System.Collections.Generic;
using Almetia.Core.Model.External.Revit;

namespace Almetia.Core.Serialization.Json.Model.External.Revit;

public sealed class RevitObjectBaseSchema
{
    public long ElementId { get; set; }
    public Guid Version { get; set; }
}

public sealed class RevitSymbolMetadataSchema
{
    public long GeometrySymbolId { get; set; }
}

public sealed class RevitViewMetadataSchema
{
    /// <summary>
    /// Has no initializer, so it stays null unless it is set or filled in.
    /// </summary>
    public Dictionary<long, CategoryData> Categories { get; set; }

    public DetailLevel DetailLevel { get; set; }
}

public sealed class RevitViewSheetInstanceMetadataSchema
{
    public int RowIndex { get; set; }
}

public sealed class RevitViewSheetMetadataSchema
{
    /// <summary>
    /// Each array starts empty rather than null, and nothing here fixes its element count.
    /// </summary>
    public double[]
        SizeBoardUnits
    {
        get;
        set;
    } = Array.Empty<double>();

    public double[]
        ModelToProjectionTransform
    {
        get;
        set;
    } = Array.Empty<double>();

    public double[]
        ViewDirection
    {
        get;
        set;
    } = Array.Empty<double>();

    public double[]
        ViewOutline
    {
        get;
        set;
    } = Array.Empty<double>();
}
