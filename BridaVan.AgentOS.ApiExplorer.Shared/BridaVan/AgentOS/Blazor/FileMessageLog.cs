using System;
using System.IO;

namespace BridaVan.AgentOS.Blazor;

using BridaVan.AgentOS.Diagnostics;

/// <summary>
/// Appends Messages-pane entries to a log file on disk, so a debugging
/// session can be reviewed later or attached to a bug report. Each server
/// process start gets a fresh timestamped file (
/// <c>AgentOS_yyyyMMdd_HHmmss.log</c>) in the given Logs directory.
/// Entries may arrive from arbitrary threads, so writes are serialized and
/// flushed per entry. If the log file cannot be written, the entry is dropped.
/// </summary>
public sealed class FileMessageLog : IMessageLogHandler, IDisposable
{
    private const string TimestampFormat = "yyyy-MM-ddTHH:mm:ss.fffffffZ";

    private readonly StreamWriter? m_writer;
    private readonly object m_gate = new();

    public FileMessageLog(string logsDirectory)
    {
        Directory.CreateDirectory(logsDirectory);
        string logFile = Path.Combine(logsDirectory,
            $"AgentOS_{DateTime.Now:yyyyMMdd_HHmmss}.log");
        // AutoFlush is off because WriteLine flushes explicitly once per entry under the lock.
        m_writer = new StreamWriter(logFile, append: false) { AutoFlush = false };
    }

    public void Log(MessageLogEntry entry)
    {
        string arrow = entry.MessageType == MessageType.Request ? "->" : "<-";
        WriteLine("Messages", $"{arrow} {entry.Id} {entry.MessageType} ({entry.Status}) {entry.Content}");
    }

    public void LogException(string context, Exception exception)
    {
        WriteLine("Exceptions", $"{context}: {exception}");
    }

    private void WriteLine(string category, string message)
    {
        // The line is built outside the lock so formatting does not hold up other threads; the
        // timestamp is UTC while the file name uses local time.
        string line = $"[{DateTime.UtcNow.ToString(TimestampFormat)} | {category}] {message}";
        lock (m_gate)
        {
            // Filesystem trouble (full disk, deleted folder) shouldn't bubble
            // into whoever called Log/LogException.
            try
            {
                // Only IOException is swallowed; an ObjectDisposedException from a write after
                // Dispose still propagates.
                m_writer!.WriteLine(line);
                m_writer.Flush();
            }
            catch (IOException)
            {
            }
        }
    }

    public void Dispose()
    {
        // Taking the same lock ensures Dispose never runs in the middle of a write.
        lock (m_gate)
        {
            m_writer!.Dispose();
        }
    }
}
