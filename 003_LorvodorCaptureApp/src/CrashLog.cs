namespace Lorvodor.Capture.App;

/// Writes unhandled exceptions to a file under AppSettings.DataDirectory.
public static class CrashLog
{
    /// The file is not created until something actually fails.
    public static string FilePath { get; } =
        Path.Combine(AppSettings.DataDirectory, "crash.log");

    /// <summary>
    /// Once the file passes this size, the next write deletes it and starts fresh.
    /// </summary>
    private const long MaxBytes = 256 * 1024;

    public static void Install()
    {
        // ExceptionObject may not be an Exception, in which case null is logged.
        AppDomain.CurrentDomain.UnhandledException +=
            (_, e) => Write("AppDomain", e.ExceptionObject as Exception);

        TaskScheduler.UnobservedTaskException +=
            (_, e) => Write("Task", e.Exception);
    }

    /// <summary>
    /// Never throws; any failure, including a disk or permission error, is swallowed.
    /// </summary>
    public static void Write(string source, Exception exception)
    {
        try
        {
            // Creates the folder on every call because the log may be the first thing written
            // there.
            Directory.CreateDirectory(AppSettings.DataDirectory);

            // Start over rather than rotate — this isn't a diagnostic to keep around.
            if (File.Exists(FilePath) && new FileInfo(FilePath).Length > MaxBytes)
                File.Delete(FilePath);

            File.AppendAllText(FilePath,
                $"=== {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz} [{source}]{Environment.NewLine}" +
                $"{exception}{Environment.NewLine}{Environment.NewLine}");
        }
        catch
        {
            // The logger has nowhere to complain.
        }
    }
}
