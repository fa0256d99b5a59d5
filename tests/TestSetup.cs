using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WoWLauncher.Tests;

internal static class TestSetup
{
    /// <summary>
    /// LocalApplicationData follows XDG_DATA_HOME on Linux. It must point at a fresh folder before
    /// the account store first loads, because the store reads its path only once.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryAppData()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("lanberex-tests-").FullName);
    }

    internal static string NewFolder() => Directory.CreateTempSubdirectory("lanberex-game-").FullName;
}
