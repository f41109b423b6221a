namespace Almetia.Core.Model.External.Schema
{
    /// <summary>
    /// All Revit schemas must implement this interface
    /// </summary>
    public interface IExternalSchema
    {
    }
}
