// Stand-in for BepInEx's Paths: only the config folder, set by the host.
using System;
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }
}
