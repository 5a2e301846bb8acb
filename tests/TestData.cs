using System.Runtime.CompilerServices;
using Xunit;

// Every store is a file under the user's folders, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RobloShaders.Tests;

static class TestData
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "robloshaders-tests-" + Environment.ProcessId);
    /// <summary>The roaming folder the program keeps settings, presets and the library in.</summary>
    public static string AppDir => Path.Combine(Root, "config", "RobloShaders");

    // On Linux ApplicationData is $XDG_CONFIG_HOME and LocalApplicationData $XDG_DATA_HOME. They
    // are pointed here before any model type reads them, so tests never write the user's folders.
    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
    }

    /// <summary>Empties the program's folders so each test starts as a first run.</summary>
    public static void Fresh()
    {
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
        Directory.CreateDirectory(AppDir);
    }
}
