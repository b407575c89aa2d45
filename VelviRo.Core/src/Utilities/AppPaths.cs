namespace VelviRo.Core.Utilities;

/// <summary>Where the app keeps its data and, by default, its recordings.</summary>
public static class AppPaths
{
    /// <summary>The per-user data folder, "Lesskeys" under local application data.</summary>
    public static string DataRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lesskeys");

    /// <summary>The recordings folder used when none is configured: "Recordings" under the data folder.</summary>
    public static string DefaultRecordingsRoot => Path.Combine(DataRoot, "Recordings");
}
