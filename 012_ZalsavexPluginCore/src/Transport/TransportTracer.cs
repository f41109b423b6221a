/*
 * In DEBUG builds, records each JSON request and its response into a single trace file once
 * EnableTracer has set the path. Because every public method is marked Conditional("DEBUG"), calls
 * to them are dropped from builds without that symbol. The string-payload trace reads the response
 * body, then hands the record to a background task. That task loads the existing file, appends the
 * record and rewrites the whole file. A shared lock covers each file read and each file write.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Zalsavex.Plugin.Core.Serialization;

namespace Zalsavex.Plugin.Core.Transport
{
    public class TransportTracer
    {
        /// <summary>
        /// Stays null until EnableTracer runs; while null or empty, the trace methods return before
        /// reading any content.
        /// </summary>
        private static string? filePath;
        private static readonly object fileWriteLock = new object();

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

            if (queryParameters != null && queryParameters.Any())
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
            // Runs without being awaited, so the caller does not wait on file I/O.
            Task.Run(() => AddJsonSendTrace(method, url, payload, response));
        }

        private static void AddJsonSendTrace(string method, string url, string payload, string response)
        {
            if (filePath == null)
            {
                return;
            }

            // Starts from an empty list when the file is missing or holds only whitespace.
            var tracing = new TransportTracing();
            if (File.Exists(filePath))
            {
                var json = ReadJson();
                if (!string.IsNullOrWhiteSpace(json))
                {
                    tracing = JsonSerializer.Deserialize<TransportTracing>(json);
                }
            }

            // Deserialize yields null when the file holds the JSON literal null, and then the
            // record is dropped.
            if (tracing == null)
            {
                return;
            }

            // Payload and Response are parsed as JSON text; DumpHttpContent returns "{}" for an
            // empty body, so the response is never parsed as blank text.
            var trace = new JsonSendTrace
                        {
                            DateTime = System.DateTime.Now.ToString(),
                            Method = method,
                            URL = url,
                            Payload = JsonSerializer.Deserialize<JsonNode>(payload),
                            Response = JsonSerializer.Deserialize<JsonNode>(response)
                        };
            tracing.JsonSendTraces.Add(trace);

            // The whole trace collection is serialized and the file overwritten on every call.
            var tracingJson = JsonSerializer.Serialize(tracing, CoreJsonSerializerOptions.Indented);
            if (!string.IsNullOrWhiteSpace(tracingJson))
            {
                WriteJson(tracingJson);
            }
        }

        private static async Task<string> DumpHttpContent(HttpContent httpContent)
        {
            try
            {
                var contentAsString = await httpContent.ReadAsStringAsync();
                // Rewinds the content stream so later readers of the same content start from its
                // beginning.
                var _ = (await httpContent.ReadAsStreamAsync()).Seek(0, SeekOrigin.Begin);

                return string.IsNullOrWhiteSpace(contentAsString) ? "{}" : contentAsString;
            }
            catch (Exception e)
            {
                // Example: an InvalidOperationException with message "x" yields
                // {"localError":"System.InvalidOperationException x"}.
                return "{\"localError\":" + "\"" + e.GetType().FullName + " " + e.Message + "\"}";
            }
        }

        private static string ReadJson()
        {
            // Uses the same lock as WriteJson, so a read never overlaps a write made through these
            // helpers.
            lock (fileWriteLock)
            {
                return File.ReadAllText(filePath!);
            }
        }

        private static void WriteJson(string json)
        {
            lock (fileWriteLock)
            {
                File.WriteAllText(filePath!, json);
            }
        }

        /// <summary>
        /// Root object of the trace file; the list is created up front so a new file starts with an
        /// empty array.
        /// </summary>
        private sealed class TransportTracing
        {
            public List<JsonSendTrace> JsonSendTraces { get; set; } = new List<JsonSendTrace>();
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
}
