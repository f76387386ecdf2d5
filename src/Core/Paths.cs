/*
 * Every file and folder path is built from DataDir, which is worked out again on each access, so a
 * later Use call moves them all.
 */
namespace Signpost.Core;

// One data folder: the one set through Use, else the SIGNPOST_DATA_DIR variable, else a folder under local application data.
public static class Paths
{
	static string? _override;

	public static void Use(string dir) => _override = dir;

	/// <summary>
	/// Looks only at the environment variable; a folder set through Use does not count.
	/// </summary>
	public static bool Overridden { get { var env = Environment.GetEnvironmentVariable("SIGNPOST_DATA_DIR"); return env is { Length: > 0 }; } }

	public static string DataDir
	{
		get
		{
			if (_override != null) return _override;
			var env = Environment.GetEnvironmentVariable("SIGNPOST_DATA_DIR");
			return env is { Length: > 0 } ? env
				: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Signpost");
		}
	}
	public static string DbFile => Path.Combine(DataDir, "signpost.db");
	public static string LogFile => Path.Combine(DataDir, "signpost.log");
	public static string LicenceDir => Path.Combine(DataDir, "Licence");
	public static string JobsDir => Path.Combine(DataDir, "Jobs");

	/// <summary>
	/// Creates the folder and any missing parents, and leaves an existing folder as it is.
	/// </summary>
	public static void EnsureDataDir() => Directory.CreateDirectory(DataDir);
}
