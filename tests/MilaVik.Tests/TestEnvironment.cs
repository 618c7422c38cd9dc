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
    /// <summary>The built client beside the tests, not the runner's shadow copy of it.</summary>
    public static string ClientExe => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MilaVik.exe");

    [ModuleInitializer]
    internal static void Initialize()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        OfficeIdentity.Current = new OfficeIdentity { OfficeId = OfficeId };
    }

    /// <summary>Polls until done; past the given seconds it fails with what failure tells.</summary>
    public static void Poll(Func<bool> done, Func<string> failure, int seconds = 20)
    {
        for (var wait = Stopwatch.StartNew(); !done(); Thread.Sleep(100))
            if (wait.Elapsed > TimeSpan.FromSeconds(seconds)) throw new TimeoutException(failure());
    }

    private static string FindRoot(string directory) =>
        Directory.Exists(Path.Combine(directory, "stubs")) ? directory : FindRoot(Path.GetDirectoryName(directory.TrimEnd(Path.DirectorySeparatorChar))!);
}
