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

        // A scene with Rei already up and skating in ReiMain (past the arrival wake-up).
        public static Host SpawnAwake()
        {
            var host = Spawn();
            foreach (var c in new[] { "wait 360", "move 0 1", "wait 45", "move 0 0", "wait 5" }) host.Do(c);
            return host;
        }
    }
}
