/*
 * Records nested timing scopes as Chrome Trace Event JSON in a file under the local application
 * data Temp folder. Each session becomes a trace "process" (pid) and each managed thread a
 * "thread" (tid). Scope enqueues a begin event plus one-time name metadata, and disposing the
 * returned object enqueues the matching end event. A single background task drains the channel and
 * rewrites the file's closing "]}" after every event, so the file stays valid JSON while tracing
 * runs. Timestamps are relative to the session start only when StartNewSession opened the session.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Diagnostics;

/// <summary>
/// Tracer producing Perfetto-compatible JSON (Chrome Trace Event format).
/// Events are queued on a channel and written by a single background task.
/// </summary>
public class PerfTracer : IDisposable
{
    /// <summary>
    /// Stopwatch ticks per second, used to turn raw timestamps into microseconds.
    /// </summary>
    private static readonly long Den = Stopwatch.Frequency;

    private readonly Channel<PerfEvent> channel;
    private readonly Task writerTask;
    private readonly StreamWriter writer;
    private readonly FileStream fs;
    /// <summary>
    /// Number given to the next session; it is post-incremented, so the first session gets id 0.
    /// </summary>
    private int sessionId;
    /// <summary>
    /// True until the first event is appended; it decides whether a separating comma is written.
    /// </summary>
    private volatile bool first = true;

    private static int Tid => Environment.CurrentManagedThreadId;

    /// <summary>
    /// Guards both metadata sets and the session start table, because Scope may be called from any
    /// thread.
    /// </summary>
    private readonly object metadataLock = new();
    private readonly HashSet<int> emittedProcesses = new();
    /// <summary>
    /// Each key packs pid and tid into one long, as built in EnsureThreadMetadata.
    /// </summary>
    private readonly HashSet<long> emittedThreads = new();

    private readonly Dictionary<int, long> _sessionStartUsByPid = new();
    
    public PerfTracer()
    {
        // Many threads enqueue events, but only the writer task reads them. An unbounded channel
        // means TryWrite never drops an event until the channel is completed.
        channel = Channel.CreateUnbounded<PerfEvent>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false
        });

        string tempPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp", "Zalsavex", "PerfTracing");
        if (!Directory.Exists(tempPath))
        {
            Directory.CreateDirectory(tempPath);
        }

        string path = Path.Combine(tempPath, "extractors_spike.json");
        // FileMode.Create truncates any earlier trace, and FileShare.Read lets a viewer open the
        // file while it is still being written.
        fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read, bufferSize: 1024 * 64, FileOptions.WriteThrough);
        writer = new StreamWriter(fs, new UTF8Encoding(false), 65536);

        // An empty but valid document is written first. Its final two characters "]}" are what the
        // loop seeks back over for each event.
        writer.Write("{\"traceEventFormatVersion\":1,\"displayTimeUnit\":\"ms\",\"traceEvents\":[]}");
        
        writerTask = Task.Run(async () =>
        {
            var sb = new StringBuilder(256);
    
            // WaitToReadAsync returns false only after Dispose completes the channel and it is
            // empty, which ends the task.
            while (await channel.Reader.WaitToReadAsync().ConfigureAwait(false))
            {
                while (channel.Reader.TryRead(out var ev))
                {
                    // The writer is flushed before seeking, so no buffered bytes are written at
                    // the wrong position. The seek to -2 then overwrites the closing "]}".
                    writer.Flush();
                    fs.Seek(-2, SeekOrigin.End);
            
                    if (!first)
                    {
                        writer.Write(',');
                    }

                    sb.Clear();
                    SerializeEvent(ev, sb);

                    writer.Write(sb.ToString());
                    writer.Write("]}");

                    writer.Flush();
                    fs.Flush(true);

                    first = false;
                }
            }
        });
    }

    /// <summary>
    /// Opens a new session and records its start time. From then on, its events carry microseconds
    /// since that start.
    /// </summary>
    public void StartNewSession()
    {
        this.Session = new PerfOratorSession(this.sessionId++);
        RegisterSessionStart(this.Session.Id, NowUs());
        EnsureProcessMetadata(pid: this.Session.Id, processName: $"Session {this.Session.Id}");
    }

    private PerfOratorSession? Session { get; set; }

    /// <summary>
    /// A session created here has no recorded start, so its timestamps are absolute microseconds
    /// from NowUs.
    /// </summary>
    public IDisposable Scope(string name)
    {
        if (this.Session == null)
        {
            this.Session = new PerfOratorSession(this.sessionId++);
            EnsureProcessMetadata(pid: this.Session.Id, processName: $"Session {this.Session.Id}");
        }
        int pid = this.Session.Id;
        int tid = Tid;
        EnsureThreadMetadata(pid, tid, threadName: $"ManagedThread-{tid}");
        WriteBegin(name, GetNowUsRelative(pid), pid, tid);
        return new ScopeDisposable(this, name, pid, tid);
    }
    
    public IDisposable Scope(string name, IDictionary<string, object?> args)
    {
        if (this.Session == null)
        {
            this.Session = new PerfOratorSession(this.sessionId++);
            EnsureProcessMetadata(pid: this.Session.Id, processName: $"Session {this.Session.Id}");
        }
        int pid = this.Session.Id;
        int tid = Tid;
        EnsureThreadMetadata(pid, tid, threadName: $"ManagedThread-{tid}");
        WriteBegin(name, GetNowUsRelative(pid), pid, tid, args);
        return new ScopeDisposable(this, name, pid, tid);
    }

    /// <summary>
    /// The Interlocked exchange makes a second Dispose a no-op, so each scope produces at most one
    /// end event. The end uses the pid and tid captured at begin, even if it is disposed on another
    /// thread.
    /// </summary>
    private sealed class ScopeDisposable : IDisposable
    {
        private readonly PerfTracer _tracer; 
        private readonly string _name; 
        private readonly int _pid; 
        private readonly int _tid; 
        private int _disposed;
        
        public ScopeDisposable(PerfTracer tracer, string name, int pid, int tid) 
        { 
            _tracer = tracer; 
            _name = name; 
            _pid = pid; 
            _tid = tid; 
        }
        
        public void Dispose() 
        { 
            if (Interlocked.Exchange(ref _disposed, 1) == 0) 
                _tracer.WriteEnd(_name, _pid, _tid); 
        }
    }
    
    private static long NowUs()
    {
        long ts = Stopwatch.GetTimestamp();
        // Splitting into whole seconds and remainder avoids overflowing ts * 1000000. For example,
        // with Den 10000000 and ts 25000000, the result is 2 * 1000000 + 5000000 * 1000000 /
        // 10000000 = 2500000 µs.
        return ts / Den * 1000000L + ts % Den * 1000000L / Den;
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
        long nowUs = NowUs();

        lock (metadataLock)
        {
            // A negative difference is clamped to 0, and a pid with no registered start falls back
            // to absolute time.
            if (_sessionStartUsByPid.TryGetValue(pid, out long start))
            {
                long rel = nowUs - start;
                return rel < 0 ? 0 : rel;
            }
        }

        return nowUs;
    }

    private void WriteBegin(string name, long tsUs, int pid, int tid, IDictionary<string, object?>? args = null)
    {
        channel.Writer.TryWrite(new PerfEvent(name, category: "revit-extract", 'B', tsUs, pid, tid, args));
    }

    private void WriteEnd(string name, int pid, int tid)
    {
        channel.Writer.TryWrite(new PerfEvent(name, category: "revit-extract", 'E', GetNowUsRelative(pid), pid, tid, null));
    }
    
    private void EnsureProcessMetadata(int pid, string processName)
    {
        lock (metadataLock)
        {
            // HashSet.Add returns false for a pid already seen, so name and sort-index metadata
            // are emitted once per session. Using the pid as sort index orders sessions by id.
            if (!emittedProcesses.Add(pid))
                return;

            channel.Writer.TryWrite(new PerfEvent("process_name", null, 'M', 0, pid, 0, new Dictionary<string, object?> { ["name"] = processName }));
            channel.Writer.TryWrite(new PerfEvent("process_sort_index", null, 'M', 0, pid, 0, new Dictionary<string, object?> { ["sort_index"] = pid }));
        }
    }

    private void EnsureThreadMetadata(int pid, int tid, string threadName)
    {
        // The uint cast stops a negative tid from sign-extending into the pid bits; for example,
        // pid 1 and tid 5 give 0x0000000100000005.
        long key = ((long)pid << 32) | (uint)tid;
        lock (metadataLock)
        {
            if (!emittedThreads.Add(key))
                return;

            channel.Writer.TryWrite(new PerfEvent("thread_name", null, 'M', 0, pid, tid, new Dictionary<string, object?> { ["name"] = threadName }));
        }
    }

    /// <summary>
    /// Events with a null category, such as metadata, simply have no "cat" field. Args are written
    /// only when the dictionary has entries.
    /// </summary>
    private static void SerializeEvent(in PerfEvent ev, StringBuilder sb)
    {
        sb.Append('{');
        sb.Append("\"name\":\"").Append(Escape(ev.Name)).Append('\"');

        if (ev.Category != null)
            sb.Append(",\"cat\":\"").Append(Escape(ev.Category)).Append('\"');

        sb.Append(",\"ph\":\"").Append(ev.Phase).Append('\"');
        sb.Append(",\"ts\":").Append(ev.TsUs);
        sb.Append(",\"pid\":").Append(ev.Pid);
        sb.Append(",\"tid\":").Append(ev.Tid);

        if (ev.Args != null && ev.Args.Count > 0)
        {
            sb.Append(",\"args\":{");
            bool first = true;
            foreach (var kv in ev.Args)
            {
                if (!first)
                    sb.Append(',');

                first = false;

                sb.Append('\"').Append(Escape(kv.Key)).Append("\":");

                switch (kv.Value)
                {
                    case null:
                        sb.Append("null");
                        break;
                    case string s:
                        sb.Append('\"').Append(Escape(s)).Append('\"');
                        break;
                    case bool b:
                        sb.Append(b ? "true" : "false");
                        break;
                    // Numbers are written unquoted with invariant culture, so the decimal
                    // separator is always '.'.
                    case byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal:
                        sb.Append(Convert.ToString(kv.Value, CultureInfo.InvariantCulture));
                        break;
                    default:
                        // Any other type is written as its quoted ToString text.
                        sb.Append('\"').Append(Escape(kv.Value.ToString() ?? string.Empty)).Append('\"');
                        break;
                }
            }

            sb.Append('}');
        }

        sb.Append('}');
    }

    /// <summary>
    /// Backslashes are doubled before quotes are escaped, so the backslash added before a quote is
    /// not itself doubled.
    /// </summary>
    private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\"", "\\\"");

    /// <summary>
    /// Completing the channel makes later TryWrite calls fail. Waiting on the task makes sure every
    /// queued event reaches the file before the writer is disposed.
    /// </summary>
    public void Dispose()
    {
        channel.Writer.Complete();
        writerTask.Wait();
        writer.Flush();
        writer.Dispose();
        GC.SuppressFinalize(this);
    }

    private class PerfOratorSession
    {
        public int Id { get; }

        public PerfOratorSession(int id)
        {
            this.Id = id;
        }
    }

    /// <summary>
    /// Passing this struct by "in" to SerializeEvent avoids copying it.
    /// </summary>
    private readonly struct PerfEvent
    {
        public readonly string Name;
        public readonly string? Category;
        public readonly char Phase;
        public readonly long TsUs;
        public readonly int Pid;
        public readonly int Tid;
        public readonly IDictionary<string, object?>? Args;

        public PerfEvent(string name, string? category, char phase, long tsUs, int pid, int tid, IDictionary<string, object?>? args)
        {
            this.Name = name;
            this.Category = category;
            this.Phase = phase;
            this.TsUs = tsUs;
            this.Pid = pid;
            this.Tid = tid;
            this.Args = args;
        }
    }
}

public static class PerfTracerExtensions
{
    /// <summary>
    /// The scope spans the whole awaited task, and "using" still writes the end event if the task
    /// throws.
    /// </summary>
    public static async Task<T> TraceAsync<T>(this PerfTracer perfTracer, string name, Func<Task<T>> taskFactory)
    {
        using(perfTracer.Scope(name))
        {
            return await taskFactory();
        }
    }

    public static async Task TraceAsync(this PerfTracer perfTracer, string name, Func<Task> taskFactory)
    {
        using(perfTracer.Scope(name))
        {
            await taskFactory();
        }
    }
}
