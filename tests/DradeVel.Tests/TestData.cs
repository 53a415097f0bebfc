using System.Runtime.CompilerServices;

namespace DradeVel.Tests;

static class TestData
{
    /// <summary>Data.Root is read once: every run gets a fresh data folder before it is first touched.</summary>
    [ModuleInitializer]
    internal static void FreshRoot()
    {
        string root = Path.Combine(Path.GetTempPath(), "dradevel-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
    }
}
