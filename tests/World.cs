using System;
using System.IO;
using Rei.Example;

namespace Rei.Tests
{
    // Loads the plug-in once per test run, the way the example does, and spawns a fresh scene per test.
    public static class World
    {
        public static readonly string ConfigDir = Path.Combine(AppContext.BaseDirectory, "config");
        public static void Boot() => Host.Boot(ConfigDir);
        public static Host Spawn() { Boot(); return Host.Spawn(); }
    }
}
