using System.Diagnostics;
using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MilaVik.Tests;

/// <summary>
/// Set before any test runs: the client's files go to a temporary XDG_DATA_HOME, the stand-ins of
/// stubs/ come first on PATH, and the tests' office is the current one.
/// </summary>
static class TestEnvironment
{
    public const string OfficeId = "9d3f6a2b-71c4-4e8a-b5d0-3c2e1f4a7b86";
    public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
    public static readonly string DataHome = Path.Combine(Path.GetTempPath(), "milavik-tests-" + Guid.NewGuid().ToString("N"));
    public static string OfficeDirectory => OfficeIdentity.DirectoryFor(OfficeId);

    [ModuleInitializer]
    internal static void Initialize()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        OfficeIdentity.Current = new OfficeIdentity { OfficeId = OfficeId, ApiUrl = "http://127.0.0.1:9/api", Name = "Тестовый офис" };
    }

    /// <summary>Runs a program to its end and gives its exit code and output.</summary>
    public static (int ExitCode, string Output) Run(string file, params string[] arguments)
    {
        var start = new ProcessStartInfo(file) { UseShellExecute = false, RedirectStandardOutput = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        if (!process.WaitForExit(60000)) process.Kill();
        return (process.ExitCode, output);
    }

    private static string FindRoot(string directory) =>
        Directory.Exists(Path.Combine(directory, "stubs")) ? directory : FindRoot(Path.GetDirectoryName(directory.TrimEnd(Path.DirectorySeparatorChar))!);
}
