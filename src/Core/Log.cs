namespace Signpost.Core;

public static class Log
{
	static readonly object Gate = new();

	// The service runs for months, so without a cap the file grows until the disk fills. Past two megabytes it is deleted and started afresh.
	public static void Write(string message)
	{
		try
		{
			lock (Gate)
			{
				Paths.EnsureDataDir();
				var log = new FileInfo(Paths.LogFile);
				// The limit is checked before each write, so the file can end up slightly above
				// two megabytes before it is cleared.
				if (log.Exists && log.Length > 2_000_000) log.Delete();
				File.AppendAllText(Paths.LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
			}
		}
		catch { }
	}
}
