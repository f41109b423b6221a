namespace Zalsavex.Plugin.Core.Net;

// Microsoft does not adhere to what a valid media type name actually is, so we have to live with this one.
public static class MediaTypeNames
{
    /// <summary>
    /// Strings used for Content-Type and Accept headers with JSON and problem-details bodies.
    /// </summary>
    public static class Application
    {
        public static readonly string Json = "application/json";
        public static readonly string ProblemJson = "application/problem+json";
    }
}
