// The example host: does the game's and the loader's part and no more. It boots the game stand-in, runs the loader
// over the modding library and both plug-ins, keeps the main menu open, then places the units named on the command
// line (RED... vs BLUE..., by display name), runs the battle and prints what happened.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            float menu = 2f, seconds = 20f, gap = 12f;
            int battles = 1;
            bool dump = false, firstOnly = false, trace = false;
            string config = Path.Combine("BepInEx", "config"), language = null;
            var clicks = new List<string>();
            var red = new List<string>();
            var blue = new List<string>();
            List<string> side = red;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--menu": menu = float.Parse(args[++i], CultureInfo.InvariantCulture); break;
                    case "--seconds": seconds = float.Parse(args[++i], CultureInfo.InvariantCulture); break;
                    case "--gap": gap = float.Parse(args[++i], CultureInfo.InvariantCulture); break;
                    case "--battles": battles = int.Parse(args[++i], CultureInfo.InvariantCulture); break;
                    case "--config": config = args[++i]; break;
                    case "--dump": dump = true; break;
                    case "--trace": trace = true; break;
                    case "--first-only": firstOnly = true; break;
                    case "--click": clicks.Add(args[++i]); break;
                    case "--language": language = args[++i]; break;
                    case "vs": side = blue; break;
                    default: side.Add(args[i]); break;
                }
            }
            Paths.ConfigPath = Path.GetFullPath(config);
            Load(!firstOnly);
            if (language != null) Localizer.SetLanguage((Localizer.Locale)Enum.Parse(typeof(Localizer.Locale), language));
            GameHost.MainMenu();
            Engine.Run(menu);
            foreach (string label in clicks) Click(label);
            for (int b = 1; b <= battles && red.Count + blue.Count > 0; b++)
            {
                Console.WriteLine("[Host] Battle " + b + ": " + string.Join(", ", red) + " vs " + string.Join(", ", blue));
                List<Unit> units = Place(red, blue, gap);
                Run(seconds, trace ? Trace() : null);
                Report(units);
            }
            if (dump) Dump();
            return 0;
        }

        // The loader takes the modding library and both plug-ins (or the first alone), as from BepInEx/plugins.
        public static void Load(bool second = true)
        {
            GameHost.Boot();
            var plugins = new List<Assembly> { typeof(ModdingForDummies.TABSSimp.Mod).Assembly, Assembly.Load("MarvelPrototype") };
            if (second) plugins.Add(Assembly.Load("MarvelPrototype.GreenGoblin"));
            Chainloader.Load(plugins.ToArray());
        }

        // A battle map with the units placed in two facing lines, gap metres apart, and the battle started.
        public static List<Unit> Place(IList<string> red, IList<string> blue, float gap = 12f)
        {
            GameHost.EnterBattleMap();
            var units = new List<Unit>();
            for (int i = 0; i < red.Count; i++) units.Add(GameHost.Place(red[i], Team.Red, new Vector3((i - (red.Count - 1) * 0.5f) * 2.5f, 0f, -gap / 2f)));
            for (int i = 0; i < blue.Count; i++) units.Add(GameHost.Place(blue[i], Team.Blue, new Vector3((i - (blue.Count - 1) * 0.5f) * 2.5f, 0f, gap / 2f)));
            Engine.Run(0.5f);
            GameHost.StartBattle();
            return units;
        }

        // The battle run until it ends or the time is up; a test may look at the scene after every frame.
        public static List<Unit> Battle(IList<string> red, IList<string> blue, float seconds, Action each = null)
        {
            List<Unit> units = Place(red, blue);
            Run(seconds, each);
            return units;
        }

        // Steps the battle until it ends or the time is up, calling each after every frame.
        static void Run(float seconds, Action each)
        {
            float end = Time.time + seconds;
            while (Time.time < end && GameHost.State.GameState == Landfall.TABS.GameState.GameState.BattleState)
            {
                Engine.Step(1f / 60f);
                each?.Invoke();
            }
            Engine.Run(1f);
        }

        static void Report(List<Unit> units)
        {
            foreach (Unit u in units)
            {
                if (!u) { Console.WriteLine("[Host] (a unit was removed)"); continue; }
                string parts = string.Join(", ", u.GetComponents<Component>().Select(c => c.GetType()).Where(Plugin).Select(t => t.Name).Distinct());
                Console.WriteLine("[Host] " + u.unitBlueprint.Entity.Name + " | " + u.Team + " | " + u.data.health.ToString("0", CultureInfo.InvariantCulture) + "/" +
                                  u.data.maxHealth.ToString("0", CultureInfo.InvariantCulture) + " | " + (u.dead || u.data.Dead ? "dead" : "alive") + " | " + parts);
            }
        }

        // The plug-ins' parts as they come and go in the battle (a scene, a thrown body, a status), the State and Move a
        // part names as they change, and each unit's health as it falls, with the battle time.
        static Action Trace()
        {
            var seen = Parts().ToDictionary(m => m, Named);
            var doing = seen.Keys.ToDictionary(m => m, Doing);
            var health = UnityEngine.Object.FindObjectsOfType<Unit>().ToDictionary(u => u, u => u.data.health);
            float start = Time.time;
            return () =>
            {
                var now = Parts().ToDictionary(m => m, m => seen.TryGetValue(m, out string name) ? name : Named(m));
                string at = "[Host] " + (Time.time - start).ToString("0.00", CultureInfo.InvariantCulture) + " s ";
                foreach (var part in now.Where(p => !seen.ContainsKey(p.Key))) Console.WriteLine(at + "+ " + part.Value);
                foreach (var part in seen.Where(p => !now.ContainsKey(p.Key))) Console.WriteLine(at + "- " + part.Value);
                foreach (var part in now)
                {
                    string state = Doing(part.Key);
                    if (state != "" && (!doing.TryGetValue(part.Key, out string was) || was != state)) Console.WriteLine(at + part.Value + ": " + state);
                    doing[part.Key] = state;
                }
                foreach (Unit u in health.Keys.ToList().Where(u => u && u.data.health < health[u]))
                {
                    Console.WriteLine(at + u.unitBlueprint.Entity.Name + " | " + u.Team + " | " + health[u].ToString("0", CultureInfo.InvariantCulture) +
                                      " -> " + u.data.health.ToString("0", CultureInfo.InvariantCulture));
                    health[u] = u.data.health;
                }
                seen = now;
            };
        }

        static string Doing(MonoBehaviour m)
        {
            return string.Join(" ", m.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(f => f.FieldType.IsEnum && (f.Name == "State" || f.Name == "Move")).Select(f => f.GetValue(m)));
        }

        static List<MonoBehaviour> Parts()
        {
            return UnityEngine.Object.FindObjectsOfType<MonoBehaviour>().Where(m => Plugin(m.GetType())).ToList();
        }

        static string Named(MonoBehaviour m)
        {
            Unit u = m.GetComponentInParent<Unit>();
            return m.GetType().Name + " on " + (u ? u.unitBlueprint.Entity.Name : m.gameObject.name);
        }

        static bool Plugin(Type t) { return t.Assembly.GetName().Name.StartsWith("MarvelPrototype"); }

        // A user's click on the button or toggle showing that text.
        public static void Click(string label)
        {
            foreach (Selectable s in UnityEngine.Object.FindObjectsOfType<Selectable>())
            {
                if (s.GetComponentsInChildren<TMPro.TextMeshProUGUI>().All(t => t.text != label)) continue;
                Console.WriteLine("[Host] Click " + label);
                if (s is UnityEngine.UI.Button b) b.onClick.Invoke();
                else if (s is UnityEngine.UI.Toggle t) t.isOn = !t.isOn;
                Engine.Run(0.5f);
                return;
            }
            Console.WriteLine("[Host] Nothing to click labelled " + label);
        }

        static void Dump()
        {
            foreach (GameObject g in Engine.Roots()) Dump(g.transform, "");
        }

        static void Dump(Transform t, string indent)
        {
            var text = t.GetComponent<TMPro.TextMeshProUGUI>();
            Console.WriteLine("[Scene] " + indent + t.name + (t.gameObject.activeSelf ? "" : " (inactive)") + ": " +
                              string.Join(", ", t.GetComponents<Component>().Select(c => c.GetType().Name)) + (text ? " \"" + text.text + "\"" : ""));
            foreach (Transform child in t) Dump(child, indent + "  ");
        }
    }
}
