// Stand-in for Grasshopper's GH_IO (stubs/Grasshopper): the archive chunks a component writes its settings to when a
// definition is saved, and reads them back from on open.
namespace GH_IO.Serialization
{
    public interface GH_IWriter
    {
        void SetInt32(string itemName, int itemValue);
    }

    public interface GH_IReader
    {
        bool TryGetInt32(string itemName, ref int value);
    }
}
