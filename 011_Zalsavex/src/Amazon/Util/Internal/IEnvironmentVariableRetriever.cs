/*
 * Reads one environment variable by its key and returns it as a string.
 */
namespace Amazon.Util.Internal
{
    public interface IEnvironmentVariableRetriever
    {
        string GetEnvironmentVariable(string key);
    }
}
