/*
 * The program's file log: one line per entry, with its time, in reinnoire.log under the folder
 * that also holds the program's remembered orders and keys. REINNOIRE_DATA moves that folder.
 * A failed write is dropped, so logging never stops the work it describes.
 */
namespace DraleRio.Reinnoire.Core;

public static class AppLog
{
    private static readonly object Gate = new();

    /// <summary>The program's own data folder, made on first use.</summary>
    public static string Directory { get; } = System.IO.Directory.CreateDirectory(
        Environment.GetEnvironmentVariable("REINNOIRE_DATA") is { Length: > 0 } folder ? folder
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraleRio", "Reinnoire")).FullName;

    public static void Info(string message) => Write("INFO ", message);

    public static void Error(string message, Exception ex) => Write("ERROR", $"{message}: {ex.GetType().Name}: {ex.Message}");

    private static void Write(string level, string message)
    {
        try
        {
            lock (Gate)
                File.AppendAllText(Path.Combine(Directory, "reinnoire.log"), $"{DateTimeOffset.Now:O} {level} {message}{Environment.NewLine}");
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
