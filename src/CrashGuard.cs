using System.IO;

namespace EVRARO.Shot;

/// <summary>
/// The program's error log: one line per event, appended to crash.log in the program's folder
/// under the user's local application data. Writing it never throws.
/// </summary>
public static class CrashGuard
{
    private static readonly object Gate = new();

    public static string LogPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EVRARO", "crash.log");

    public static void Log(string where, Exception ex) => Note(where, ex.ToString());

    public static void Note(string where, string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{where}] {message}{Environment.NewLine}");
            }
        }
        catch (Exception)
        {
            // The log is the last resort; a failure to write it is dropped.
        }
    }
}
