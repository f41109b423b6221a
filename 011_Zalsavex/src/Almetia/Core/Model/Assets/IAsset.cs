namespace Almetia.Core.Model.Assets
{
    /// <summary>
    /// A container that is an asset in its own right and can be placed through asset instances.
    /// </summary>
    public interface IAsset : IContainer
    {
    }
}
