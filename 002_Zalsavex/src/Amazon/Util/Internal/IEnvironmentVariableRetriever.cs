namespace Amazon.Util.Internal
{
    /// <summary>
    /// Interface to retrieve environment variables.
    /// </summary>
    public interface IEnvironmentVariableRetriever
    {
        /// <summary>
        /// The single lookup point for environment variables. Implementations decide where values
        /// come from.
        /// </summary>
        string GetEnvironmentVariable(string key);
    }
}
