using Dravodex.Core.Support;

namespace Dravodex.Windows.Platform;

/// <summary>Appends timestamped lines, with their level, to Dravodex's log file.</summary>
public sealed class FileAgentLogger : IAgentLogger, IDisposable
{
    private readonly StreamWriter _writer;
    private bool _closed;

    public FileAgentLogger()
    {
        var path = DefaultPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Append creates the file when it is missing. FileShare.ReadWrite lets other processes
        // open the log while this writer holds it. AutoFlush puts each line on disk at once.
        _writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
    }

    public static string DefaultPath() => Path.Combine(DpapiCredentialStore.Folder, "dravodex.log");

    public void Debug(string message) => Write("DEBUG", message);
    public void Info(string message) => Write("INFO", message);
    public void Error(string message) => Write("ERROR", message);

    /// <summary>
    /// Local time. The level is padded to five characters, so "INFO" gains one space and messages
    /// line up.
    /// </summary>
    internal static string Line(string level, string message) => $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level,-5} {message}";

    private void Write(string level, string message)
    {
        lock (_writer)
        {
            // Lines that arrive while the program shuts down are dropped.
            if (!_closed)
                _writer.WriteLine(Line(level, message));
        }
    }

    public void Dispose()
    {
        lock (_writer)
        {
            // The flag is set under the same lock as Write, so no line reaches a disposed writer.
            _closed = true;
            _writer.Dispose();
        }
    }
}

/// <summary>Keeps the most recent lines in memory, for the Activity tab.</summary>
public sealed class RecordingAgentLogger : IAgentLogger
{
    private readonly int _capacity;
    private readonly Queue<string> _lines = new();

    /// <summary>
    /// With a capacity of zero or less, every line is dropped as soon as it is added.
    /// </summary>
    public RecordingAgentLogger(int capacity)
    {
        _capacity = capacity;
    }

    public IReadOnlyList<string> Lines
    {
        // Hands out a copy so callers can enumerate it while writes continue.
        get { lock (_lines) return _lines.ToList(); }
    }

    public void Debug(string message) => Write("DEBUG", message);
    public void Info(string message) => Write("INFO", message);
    public void Error(string message) => Write("ERROR", message);

    private void Write(string level, string message)
    {
        lock (_lines)
        {
            _lines.Enqueue(FileAgentLogger.Line(level, message));
            while (_lines.Count > _capacity)
                _lines.Dequeue();
        }
    }
}
