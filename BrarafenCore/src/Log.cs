namespace Brarafen.Core;

/// <summary>
/// The program's log: one line per entry in Brarafen/Skylight.log under the user's app data
/// folder (the folder MainForm's "Open the log folder" opens). Safe from any thread.
/// </summary>
public static class Log
{
    static readonly object Gate = new();

    public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Brarafen");
    public static string FilePath => Path.Combine(Folder, "Skylight.log");

    /// <summary>While set, nothing is written: a temporary session promises to leave no log behind.</summary>
    public static volatile bool Suspended;

    public static void Info(string message) => Write("INFO", message);
    public static void Error(string message) => Write("ERROR", message);

    static void Write(string level, string message)
    {
        if (Suspended) return;
        lock (Gate)
        {
            // Logging never takes the program down: a full disk or a locked file loses the line.
            try
            {
                Directory.CreateDirectory(Folder);
                File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}{Environment.NewLine}");
            }
            catch { }
        }
    }
}
