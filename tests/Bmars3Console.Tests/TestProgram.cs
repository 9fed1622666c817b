/*
 * Builds a Configuration whose settings file and data folder lie in a new temporary directory,
 * lets the caller adjust its Options, and stores it in Program's static Cfg property so the code
 * under test reads it. Set uses reflection to write any static property of Program, public or not.
 */
using System;
using System.IO;
using System.Reflection;
using Bmars3Console;
using Bmars3Console.BMARS3;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bmars3Console.Tests
{
    /// <summary>
    /// Joins the console's parts the way Program.Main does, with settings and data in a fresh
    /// temporary folder.
    /// </summary>
    internal static class TestProgram
    {
        public static string Dir { get; private set; }

        public static Configuration Setup(Action<Options> change = null)
        {
            Dir = Path.Combine(Path.GetTempPath(), "bmars3-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            Configuration cfg = new Configuration { FileName = Path.Combine(Dir, "settings.json") };
            cfg.Options.LogValuesDir = Path.Combine(Dir, "data");
            // The change runs after LogValuesDir is set, so a test can also override that path.
            change?.Invoke(cfg.Options);
            Set(nameof(Program.Cfg), cfg);
            return cfg;
        }

        public static void Set(string property, object value)
        {
            typeof(Program).GetProperty(property, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                .SetValue(null, value);
        }
    }
}
