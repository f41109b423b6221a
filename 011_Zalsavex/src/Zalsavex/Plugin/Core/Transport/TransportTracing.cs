/*
 * Appends debug records of JSON HTTP exchanges to a TransportTracing.json file. Nothing is written
 * until EnableTracer sets the static file path. The public methods carry Conditional("DEBUG"), so
 * callers built without DEBUG drop those calls entirely. TraceJsonSend reads the response body and
 * hands the write to a background task, which reloads the whole file, appends one entry and
 * rewrites it; the file reads and writes share one lock.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

using Zalsavex.Plugin.Core.Serialization;

namespace Zalsavex.Plugin.Core.Transport;

public class TransportTracer
{
    /// <summary>
    /// Null until EnableTracer runs, and each trace path checks it before touching the file.
    /// </summary>
    private static string? filePath;
    private static readonly object fileWriteLock = new();

    [Conditional("DEBUG")]
    public static async void TraceJsonSend(string method, string url, string payload, HttpContent response)
    {
        if (string.IsNullOrEmpty(filePath))
        {
            return;
        }

        var responseString = await DumpHttpContent(response);

        RunAddJsonSendTrace(method, url, payload, responseString);
    }

    [Conditional("DEBUG")]
    public static void TraceJsonSend(string method, string url, IEnumerable<KeyValuePair<string, string>>? queryParameters, HttpContent response)
    {
        if (string.IsNullOrEmpty(filePath))
        {
            return;
        }

        if (queryParameters?.Any() == true)
        {
            JsonSerializer.Serialize(queryParameters);
        }
    }

    [Conditional("DEBUG")]
    public static void EnableTracer(string tracesDirectoryPath)
    {
        filePath = Path.Combine(tracesDirectoryPath, "TransportTracing.json");
    }

    private static void RunAddJsonSendTrace(string method, string url, string payload, string response)
    {
        // The file work runs on the thread pool so the caller does not wait for it, and nothing
        // observes the returned task.
        Task.Run(() => AddJsonSendTrace(method, url, payload, response));
    }

    private static void AddJsonSendTrace(string method, string url, string payload, string response)
    {
        if (filePath is null)
        {
            return;
        }

        var transportTracing = new TransportTracing();

        if (File.Exists(filePath))
        {
            var serialization = ReadJson();

            if (!string.IsNullOrWhiteSpace(serialization))
            {
                transportTracing = JsonSerializer.Deserialize<TransportTracing>(serialization);
            }
        }

        // Deserializing a file that holds the JSON literal null yields null; in that case the
        // entry is dropped rather than the file being overwritten.
        if (transportTracing is null)
        {
            return;
        }

        // Payload and response are parsed into JsonNode so the trace file nests them as JSON
        // rather than as quoted strings, which means both must be valid JSON text.
        var jsonSendTrace = new JsonSendTrace
        {
            DateTime = DateTime.Now.ToString(),
            Method = method,
            URL = url,
            Payload = JsonSerializer.Deserialize<JsonNode>(payload),
            Response = JsonSerializer.Deserialize<JsonNode>(response)
        };

        transportTracing.JsonSendTraces.Add(jsonSendTrace);

        var updatedSerialization = JsonSerializer.Serialize(transportTracing, CoreJsonSerializerOptions.Indented);

        if (!string.IsNullOrWhiteSpace(updatedSerialization))
        {
            WriteJson(updatedSerialization!);
        }
    }

    private static async Task<string> DumpHttpContent(HttpContent httpContent)
    {
        try
        {
            var text = await httpContent.ReadAsStringAsync();

            // Blank bodies become "{}" so AddJsonSendTrace can still parse the response as JSON.
            var result = string.IsNullOrWhiteSpace(text) ? "{}" : text;

            var stream = await httpContent.ReadAsStreamAsync();

            // Allow the content to be read again
            stream.Seek(0, SeekOrigin.Begin);

            return result;
        }
        catch (Exception ex)
        {
            // A failed read is turned into a small JSON object naming the exception type and
            // message, so a trace entry is still produced.
            return "{\"localError\":\"" + ex.GetType().FullName + " " + ex.Message + "\"}";
        }
    }

    private static string ReadJson()
    {
        lock (fileWriteLock)
        {
            var result = File.ReadAllText(filePath!);

            return result;
        }
    }

    private static void WriteJson(string json)
    {
        lock (fileWriteLock)
        {
#pragma warning disable CA1416 // 'File.WriteAllText(string, string)' is unsupported on: 'android', 'browser', 'ios', 'maccatalyst', 'tvos'
            File.WriteAllText(filePath!, json);
#pragma warning restore CA1416 // 'File.WriteAllText(string, string)' is unsupported on: 'android', 'browser', 'ios', 'maccatalyst', 'tvos'
        }
    }

    /// <summary>
    /// Root object of the trace file; its list grows by one entry per traced call.
    /// </summary>
    private sealed class TransportTracing
    {
        public List<JsonSendTrace> JsonSendTraces { get; set; } = [];
    }
    private sealed class JsonSendTrace
    {
        public string? DateTime { get; set; }
        public string? Method { get; set; }
        public string? URL { get; set; }
        public JsonNode? Payload { get; set; }
        public JsonNode? Response { get; set; }
    }
}
