namespace VelviRo.Core.Transcription;

// Pure filesystem check — no DLL loads. Reports which native whisper.cpp / ggml libraries are missing next to the executable; "ggml-cpu*.dll" counts as the baseline or any ISA variant.
public static class NativeLibraryCheck
{
    public const string SkipMarkerFileName = ".skip-native-check";

    // Libraries that must always be present.
    public static readonly string[] AlwaysRequired = new[]
    {
        "whisper.dll",
        "ggml.dll",
        "ggml-base.dll"
    };

    // Lists the missing native libraries; a missing or empty directory path reports all of them.
    public static IReadOnlyList<string> FindMissing(string? exeDir)
    {
        var missing = new List<string>();
        // A missing or blank directory lists every library as missing, including the CPU backend.
        if (string.IsNullOrWhiteSpace(exeDir) || !Directory.Exists(exeDir))
        {
            missing.AddRange(AlwaysRequired);
            missing.Add("ggml-cpu.dll (or ggml-cpu-<isa>.dll variants)");
            return missing;
        }
        foreach (var req in AlwaysRequired)
        {
            if (!File.Exists(Path.Combine(exeDir, req))) missing.Add(req);
        }
        // Baseline OR any ISA-variant counts as "CPU backend present".
        if (!HasCpuBackend(exeDir))
        {
            missing.Add("ggml-cpu.dll (or ggml-cpu-<isa>.dll variants)");
        }
        return missing;
    }

    // Baseline or any ISA variant qualifies.
    public static bool HasCpuBackend(string? exeDir)
    {
        if (string.IsNullOrWhiteSpace(exeDir) || !Directory.Exists(exeDir)) return false;
        // Only files ending in .dll are looked at, so an ISA variant must be named
        // "ggml-cpu-<isa>.dll".
        foreach (var dll in Directory.EnumerateFiles(exeDir, "*.dll"))
        {
            var name = Path.GetFileName(dll);
            // Matching ignores case, so file names differing only in case still count.
            if (name.Equals("ggml-cpu.dll", StringComparison.OrdinalIgnoreCase)) return true;
            if (name.StartsWith("ggml-cpu-", StringComparison.OrdinalIgnoreCase)
                && name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    // True when a '.skip-native-check' marker file sits alongside the exe.
    public static bool SkipMarkerPresent(string? exeDir)
        => !string.IsNullOrWhiteSpace(exeDir)
            && File.Exists(Path.Combine(exeDir, SkipMarkerFileName));
}
