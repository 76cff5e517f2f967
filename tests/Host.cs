// The shared host for every test: the plug-ins keep static state and Harmony patches for the life of the process, as
// in the game, so one host is loaded once (with its config folder) and the battles run one after another.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Landfall.TABS;
using UnityEngine;
using Xunit;

namespace Tests
{
    public sealed class Host
    {
        public readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "marvel-tests-" + Guid.NewGuid().ToString("N"));
        public readonly StringWriter Log = new StringWriter();

        public Host()
        {
            Directory.CreateDirectory(ConfigDir);
            // A value the user changed in the file before this launch.
            File.WriteAllText(Path.Combine(ConfigDir, "gallevia.marvelprototype.cfg"), "[Balance]\nHealth = 1400\n");
            Paths.ConfigPath = ConfigDir;
            Console.SetOut(new Tee(Console.Out, Log));
            Example.Program.Load();
            GameHost.MainMenu();
            Engine.Run(2f);
        }

        public string Config(string guid) { return File.ReadAllText(Path.Combine(ConfigDir, guid + ".cfg")); }

        public List<Unit> Battle(float seconds, string[] red, string[] blue) { return Example.Program.Battle(red, blue, seconds); }

        /// <summary>The plug-ins' component of that type name on the object, if any.</summary>
        public static Component Part(Component on, string typeName) { return on.GetComponents<Component>().FirstOrDefault(c => c.GetType().Name == typeName); }

        sealed class Tee : TextWriter
        {
            readonly TextWriter a, b;
            public Tee(TextWriter a, TextWriter b) { this.a = a; this.b = b; }
            public override System.Text.Encoding Encoding { get { return a.Encoding; } }
            public override void Write(char value) { lock (b) { a.Write(value); b.Write(value); } }
            public override void Write(string value) { lock (b) { a.Write(value); b.Write(value); } }
            public override void WriteLine(string value) { lock (b) { a.WriteLine(value); b.WriteLine(value); } }
        }
    }

    [CollectionDefinition("host")]
    public sealed class HostCollection : ICollectionFixture<Host> { }
}
