/*
 * Records nested timing spans as trace-event JSON in a file under the local application data
 * folder, rewriting its tail so the file is a complete JSON document after every event. Scope
 * queues a begin event and returns a handle whose disposal queues the matching end event. Name
 * metadata is queued once per session id and once per session-thread pair, and each session id is
 * reported as the process id. Events travel through an unbounded channel to a single background
 * task that alone writes the file, and Dispose completes the channel and waits for that task to
 * drain it.
 */
using System.Collections;
using System.Diagnostics;
using System.Text;
using System.Threading.Channels;
using System.Globalization;


namespace Zalsavex.Plugin.Diagnostics;

public class PerfTracer : IDisposable
{
    private readonly Channel<PerfEvent> channel;
    private readonly Task writerTask;
    private readonly StreamWriter writer;
    private readonly FileStream fs;
    private int sessionId;

    private PerfOratorSession? Session { get; set; }

    /// <summary>
    /// Tells the writer task whether a comma is needed before the next event.
    /// </summary>
    private volatile bool first = true;

    /// <summary>
    /// Guards the emitted metadata sets and the session start times, which are touched from any
    /// thread that opens a scope.
    /// </summary>
    private readonly object metadataLock = new();
    private readonly HashSet<int> emittedProcesses = new();
    private readonly HashSet<long> emittedThreads = new();
    private readonly Dictionary<int, long> _sessionStartUsByPid = new();

    private static readonly long Den = Stopwatch.Frequency;

    private static int Tid => Environment.CurrentManagedThreadId;

    public PerfTracer()
    {
        channel = Channel.CreateUnbounded<PerfEvent>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false
        });

        var localCache = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var folder = Path.Combine(localCache, "Temp", "Zalsavex", "PerfTracing");

        if (!Directory.Exists(folder))
        {
            Directory.CreateDirectory(folder);
        }

        // FileMode.Create truncates any file already at this fixed path.
        var path = Path.Combine(folder, "extractors_spike.json");

        fs = new FileStream(
            path,
            FileMode.Create,
            FileAccess.Write,
            FileShare.Read,
            bufferSize: 64 * 1024,
            options: FileOptions.WriteThrough);

        writer = new StreamWriter(
            fs,
            new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
            bufferSize: 64 * 1024);

        // The file starts as a complete document with an empty event array; its last two
        // characters, ]}, are what each write seeks back over.
        writer.Write("{\"traceEventFormatVersion\":1,\"displayTimeUnit\":\"ms\",\"traceEvents\":[]}");

        writerTask = Task.Run(async () =>
        {
            var sb = new StringBuilder(256);
            while (await channel.Reader.WaitToReadAsync().ConfigureAwait(false))
            {
                while (channel.Reader.TryRead(out var ev))
                {
                    // The writer is flushed first so the stream holds all written text before
                    // seeking two bytes back over ]}. After the event, ]} is written again, so the
                    // file ends like [{...},{...}]} and stays valid JSON.
                    writer.Flush();
                    fs.Seek(-2, SeekOrigin.End);

                    if (!first)
                        writer.Write(',');

                    sb.Clear();
                    SerializeEvent(ev, sb);
                    writer.Write(sb.ToString());

                    writer.Write("]}");
                    writer.Flush();
                    // Flushing to disk after each event keeps the file readable even if the
                    // process ends without Dispose.
                    fs.Flush(true);
                    first = false;
                }
            }
        });
    }

    public void StartNewSession()
    {
        // Starts a session and records its start time, so its later timestamps are relative to
        // that moment.
        Session = new PerfOratorSession(sessionId++);
        RegisterSessionStart(Session.Id, NowUs());
        EnsureProcessMetadata(Session.Id, $"Session {Session.Id}");
    }

    public IDisposable Scope(string name)
    {
        // Without a prior StartNewSession a session is created here, but no start time is
        // registered, so its timestamps stay absolute.
        if (Session == null)
        {
            Session = new PerfOratorSession(sessionId++);
            EnsureProcessMetadata(Session.Id, $"Session {Session.Id}");
        }

        var pid = Session.Id;
        var tid = Tid;
        EnsureThreadMetadata(pid, tid, $"ManagedThread-{tid}");
        WriteBegin(name, GetNowUsRelative(pid), pid, tid, null);
        // The handle remembers the pid and tid of the begin event, so the end event matches it
        // even if the handle is disposed on another thread.
        return new ScopeDisposable(this, name, pid, tid);
    }

    public IDisposable Scope(string name, IDictionary<string, object?> args)
    {
        if (Session == null)
        {
            Session = new PerfOratorSession(sessionId++);
            EnsureProcessMetadata(Session.Id, $"Session {Session.Id}");
        }

        var pid = Session.Id;
        var tid = Tid;
        EnsureThreadMetadata(pid, tid, $"ManagedThread-{tid}");
        WriteBegin(name, GetNowUsRelative(pid), pid, tid, args);
        return new ScopeDisposable(this, name, pid, tid);
    }

    private static long NowUs()
    {
        var ticks = Stopwatch.GetTimestamp();
        // Splitting into whole seconds and remainder avoids the overflow of multiplying ticks by a
        // million. With 10,000,000 ticks per second and 25,000,000 ticks, this gives 2,000,000 +
        // 500,000 = 2,500,000 µs.
        return ticks / Den * 1_000_000 + ticks % Den * 1_000_000 / Den;
    }

    private void RegisterSessionStart(int pid, long startUs)
    {
        lock (metadataLock)
        {
            _sessionStartUsByPid[pid] = startUs;
        }
    }

    private long GetNowUsRelative(int pid)
    {
        var absoluteUs = NowUs();
        lock (metadataLock)
        {
            if (_sessionStartUsByPid.TryGetValue(pid, out var startUs))
            {
                var relativeUs = absoluteUs - startUs;
                // Negative differences are clamped to 0; for an unregistered pid the absolute time
                // is returned.
                return relativeUs < 0 ? 0 : relativeUs;
            }
        }
        return absoluteUs;
    }

    private void WriteBegin(string name, long tsUs, int pid, int tid, IDictionary<string, object?>? args)
    {
        // Once Dispose has completed the channel, TryWrite returns false and the event is dropped.
        channel.Writer.TryWrite(new PerfEvent(name, "revit-extract", 'B', tsUs, pid, tid, args));
    }

    private void WriteEnd(string name, int pid, int tid)
    {
        channel.Writer.TryWrite(new PerfEvent(name, "revit-extract", 'E', GetNowUsRelative(pid), pid, tid, null));
    }

    private static void SerializeEvent(PerfEvent ev, StringBuilder sb)
    {
        sb.Append('{');
        sb.Append("\"name\":\"").Append(Escape(ev.Name)).Append('"');
        if (ev.Category is not null)
            sb.Append(",\"cat\":\"").Append(Escape(ev.Category)).Append('"');
        sb.Append(",\"ph\":\"").Append(ev.Phase).Append('"');
        sb.Append(",\"ts\":").Append(ev.TsUs);
        sb.Append(",\"pid\":").Append(ev.Pid);
        sb.Append(",\"tid\":").Append(ev.Tid);
        if (ev.Args is not null && ev.Args.Count > 0)
        {
            sb.Append(",\"args\":{");
            var first = true;
            foreach (var kv in ev.Args)
            {
                if (!first)
                    sb.Append(',');
                first = false;
                sb.Append('"').Append(Escape(kv.Key)).Append("\":");

                switch (kv.Value)
                {
                    case null:
                        sb.Append("null");
                        break;
                    case string s:
                        sb.Append('"').Append(Escape(s)).Append('"');
                        break;
                    case bool b:
                        sb.Append(b ? "true" : "false");
                        break;
                    case byte:
                    case sbyte:
                    case short:
                    case ushort:
                    case int:
                    case uint:
                    case long:
                    case ulong:
                    case float:
                    case double:
                    case decimal:
                        // Numbers use invariant culture, so the decimal separator stays a period
                        // and the JSON stays valid in any locale.
                        sb.Append(Convert.ToString(kv.Value, CultureInfo.InvariantCulture));
                        break;
                    default:
                        sb.Append('"').Append(Escape(kv.Value?.ToString() ?? String.Empty)).Append('"');
                        break;
                }
            }
            sb.Append('}');
        }
        sb.Append('}');
    }

    private void EnsureProcessMetadata(int pid, string processName)
    {
        lock (metadataLock)
        {
            // Add returns false for a pid already seen, so the metadata is queued only once per
            // session id.
            if (!emittedProcesses.Add(pid))
                return;

            channel.Writer.TryWrite(new PerfEvent(
                "process_name",
                null,
                'M',
                0,
                pid,
                0,
                new Dictionary<string, object?> { ["name"] = processName }));

            channel.Writer.TryWrite(new PerfEvent(
                "process_sort_index",
                null,
                'M',
                0,
                pid,
                0,
                new Dictionary<string, object?> { ["sort_index"] = pid }));
        }
    }

    private void EnsureThreadMetadata(int pid, int tid, string threadName)
    {
        // Packs pid into the high 32 bits and tid, as unsigned, into the low 32 bits, so pid 1 and
        // tid 5 give key 4294967301.
        var key = ((long)pid << 32) | (uint)tid;
        lock (metadataLock)
        {
            if (!emittedThreads.Add(key))
                return;

            channel.Writer.TryWrite(new PerfEvent(
                "thread_name",
                null,
                'M',
                0,
                pid,
                tid,
                new Dictionary<string, object?> { ["name"] = threadName }));
        }
    }

    /// <summary>
    /// Backslashes are escaped before quotes, so the backslashes added for quotes are not doubled.
    /// </summary>
    private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\"", "\\\"");

    public void Dispose()
    {
        // Completing the channel ends the writer task's loop once queued events are written;
        // waiting on it makes sure they reach the file before the writer is disposed.
        channel.Writer.Complete();
        writerTask.Wait();
        writer.Flush();
        writer.Dispose();
        GC.SuppressFinalize(this);
    }

    private sealed class ScopeDisposable : IDisposable
    {
        private readonly PerfTracer _tracer;
        private readonly string _name;
        private readonly int _pid;
        private readonly int _tid;
        private int _disposed;
        public ScopeDisposable(PerfTracer tracer, string name, int pid, int tid) { _tracer = tracer; _name = name; _pid = pid; _tid = tid; }
        /// <summary>
        /// Interlocked.Exchange lets only the first Dispose write the end event, even across
        /// threads.
        /// </summary>
        public void Dispose() { if (Interlocked.Exchange(ref _disposed, 1) == 0) _tracer.WriteEnd(_name, _pid, _tid); }
    }

    private class PerfOratorSession(int id)
    {
        public int Id { get; } = id;
    }

    private readonly struct PerfEvent(string name, string? category, char phase, long tsUs, int pid, int tid,
        IDictionary<string, object?>? args)
    {
        public readonly string Name = name;
        public readonly string? Category = category;
        public readonly char Phase = phase;
        public readonly long TsUs = tsUs;
        public readonly int Pid = pid;
        public readonly int Tid = tid;
        public readonly IDictionary<string, object?>? Args = args;
    }
}

public static class PerfTracerExtensions
{
    public static async Task<T> TraceAsync<T>(this PerfTracer perfTracer, string name,
        Func<Task<T>> taskFactory)
    {
        // The scope stays open until the awaited task finishes, so the span covers the whole
        // asynchronous operation.
        using var _ = perfTracer.Scope(name);
        return await taskFactory();
    }

    public static async Task TraceAsync(this PerfTracer perfTracer, string name,
        Func<Task> taskFactory)
    {
        using var _ = perfTracer.Scope(name);
        await taskFactory();
    }
}
