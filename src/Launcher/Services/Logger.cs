/*
 * Appends timestamped entries to launcher.log in the launcher's folder and swallows any write
 * failure. Exceptions are logged by type name and message only, without a stack trace.
 */
using System.IO;

namespace LauncherSolneRo;

public static class Logger
{
    private static readonly string LogPath = Path.Combine(AppContext.BaseDirectory, "launcher.log");

    public static void Error(string message) => Write("ERROR " + message);

    public static void Exception(Exception ex, string context) =>
        Write($"ERROR {context}: {ex.GetType().Name}: {ex.Message}");

    private static void Write(string line)
    {
        try
        {
            // Line endings in the message become spaces, so each entry stays on one line.
            File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line.ReplaceLineEndings(" ")}{Environment.NewLine}");
        }
        catch
        {
            // El log nunca debe romper el launcher.
        }
    }
}
