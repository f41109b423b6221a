using Almetia.Core.Model.External;

namespace Almetia.Core.Model.External.Revit
{ 
    /// <summary>
    /// View sheet geometry held as four read-only double arrays; the interface fixes no length for
    /// any of them.
    /// </summary>
    public interface IRevitViewSheetMetadataSchema : IExternalSchema
    {
        double[] SizeBoardUnits { get; }
        double[] ModelToProjectionTransform { get; }
        double[] ViewDirection { get; }
        double[] ViewOutline { get; }
    }
}
