// Team-up scenes: the interaction registry starts a pair's scene when its rules allow, then holds the pair's cooldown.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using Landfall.TABS;
using UnityEngine;
using Xunit;

namespace Tests
{
    [Collection("host")]
    public sealed class TeamUpTests
    {
        readonly Host host;
        public TeamUpTests(Host host) { this.host = host; }

        // Runs a battle frame by frame and lists each scene the registry starts, with its start time.
        static List<(string scene, float at)> Scenes(string[] red, string[] blue, float seconds)
        {
            GameHost.EnterBattleMap();
            for (int i = 0; i < red.Length; i++) GameHost.Place(red[i], Team.Red, new Vector3(i * 2.5f, 0f, -4f));
            for (int i = 0; i < blue.Length; i++) GameHost.Place(blue[i], Team.Blue, new Vector3(i * 2.5f, 0f, 4f));
            Engine.Run(0.5f);
            GameHost.StartBattle();
            var seen = new List<(string, float)>();
            var live = new HashSet<Component>();
            for (float t = 0; t < seconds; t += 1f / 60f)
            {
                Engine.Step(1f / 60f);
                foreach (Component c in Chainloader.ManagerObject.GetComponents<Component>())
                    if (c.GetType().BaseType?.Name == "MarvelInteractionScene" && live.Add(c)) seen.Add((c.GetType().Name, Time.time));
            }
            return seen;
        }

        [Fact]
        public void EnemyCaptainStealsSpiderMansShieldOnceThenThePairCoolsDown()
        {
            // Both heroes' own choices decide when they are free together within reach, so a fight may pass without it: up to three.
            List<(string scene, float at)> scenes = null;
            for (int fight = 0; fight < 3 && (scenes == null || scenes.Count == 0); fight++) scenes = Scenes(new[] { "Captain America" }, new[] { "Spider-Man" }, 20f);
            Assert.Equal(new[] { "ShieldCharacterInteraction" }, scenes.Select(s => s.scene));
        }

        [Fact]
        public void AlliedHawkeyeAndSpiderManFireTheWebArrowComboAtACrowd()
        {
            var scenes = Scenes(new[] { "Hawkeye / Clint Barton", "Spider-Man" }, new[] { "Boxer", "Boxer", "Boxer", "Boxer", "Boxer" }, 8f);
            Assert.Contains("SpiderHawkeyeWebArrowCombo", scenes.Select(s => s.scene));
        }

        [Fact]
        public void AlliedTonyHandsBannerAHulkbusterWhenBoxersCrowdHim()
        {
            int start = host.Log.ToString().Length;
            var scenes = Scenes(new[] { "Tony Stark / Iron Man", "Bruce Banner / Hulk" }, new[] { "Boxer", "Boxer", "Boxer", "Boxer", "Boxer" }, 8f);
            Assert.Equal(new[] { "TonyBannerHulkbusterScene" }, scenes.Select(s => s.scene));
            Assert.Contains("Tony provided Hulkbuster to allied human Banner", host.Log.ToString().Substring(start));
        }

        [Fact]
        public void CaptainScenesNeedBothFreeAndAliveAtTwoToEightMetres()
        {
            var rule = Type.GetType("MarvelPrototype.CaptainRules, MarvelPrototype", true).GetMethod("Interaction", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            Func<bool, bool, float, bool> ok = (alive, free, d) => (bool)rule.Invoke(null, new object[] { alive, true, free, true, d });
            Assert.True(ok(true, true, 2f));
            Assert.True(ok(true, true, 8f));
            Assert.False(ok(true, true, 1.9f));
            Assert.False(ok(true, true, 8.1f));
            Assert.False(ok(false, true, 5f));
            Assert.False(ok(true, false, 5f));
        }

        [Fact]
        public void ADefinitionNameCanBeRegisteredOnlyOnce()
        {
            Component registry = Host.Part(Chainloader.ManagerObject.transform, "MarvelCharacterInteractionSystem");
            object steal = Activator.CreateInstance(Type.GetType("MarvelPrototype.ShieldStealDefinition, MarvelPrototype", true));
            var error = Assert.Throws<System.Reflection.TargetInvocationException>(() => registry.GetType().GetMethod("Register").Invoke(registry, new[] { steal }));
            Assert.IsType<ArgumentException>(error.InnerException);
        }

        // Places "Name@x,z" or "Name*n@x,z" (n side by side, 2.5 apart) for a team; "#h" after it sets their health.
        static void Put(string spec, Team team)
        {
            foreach (string part in spec.Split(';'))
            {
                string[] at = part.Split('@'), xz = at[1].Split('#', ','), name = at[0].Split('*');
                for (int i = 0; i < (name.Length > 1 ? int.Parse(name[1]) : 1); i++)
                {
                    Unit u = GameHost.Place(name[0], team, new Vector3(float.Parse(xz[0], System.Globalization.CultureInfo.InvariantCulture) + i * 2.5f, 0f, float.Parse(xz[1], System.Globalization.CultureInfo.InvariantCulture)));
                    if (xz.Length > 2) u.data.health = u.data.maxHealth = float.Parse(xz[2]);
                }
            }
        }

        // Scenes that need their pair staged: the two placed as the definition asks, enough enemies far enough off that
        // both heroes are free at one scan. Each must start through the registry, once, and hold its pair's cooldown.
        [Theory]
        [InlineData("THOR_CAP_MJOLNIR_TEAMUP", "ThorMjolnirPassScene", "Thor@0,-14;Captain America@2.5,-14", "Boxer*12@0,14")]
        [InlineData("CAP_MJOLNIR_SHIELD_COMBO", "CaptainMjolnirComboScene", "Thor@0,-14;Captain America@2.5,-14", "Boxer*12@0,14")]
        [InlineData("THOR_CAP_SHIELD_CLASH", "ThorCapClashScene", "Thor@0,-2", "Captain America@0,2")]
        [InlineData("WIDOW_CAP_TEAMUP", "WidowCaptainTeamup", "Black Widow / Natasha Romanoff@0,-14;Captain America@0,-16", "Boxer*12@-6,24")]
        [InlineData("WIDOW_HULK_CALM", "WidowHulkCalmingInteraction", "Black Widow / Natasha Romanoff@0,-3#3000", "Bruce Banner / Hulk@0,3#1")]
        [InlineData("ShieldWebCombo", "ShieldCharacterInteraction", "Captain America@0,-14;Spider-Man@2.5,-14", "Boxer*12@0,26")]
        [InlineData("THOR_LOKI_STAFF_CLASH", "ThorLokiStaffClashScene", "Thor@2,0.3", "Loki@-2,-0.3")]
        public void AStagedPairStartsItsSceneOnceThroughTheRegistry(string definition, string scene, string red, string blue)
        {
            Component registry = Host.Part(Chainloader.ManagerObject.transform, "MarvelCharacterInteractionSystem");
            var ready = (Dictionary<string, float>)registry.GetType().GetField("ready", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(registry);
            float started = -1f, cooldown = -1f;
            int starts = 0;
            // Both heroes' own choices decide when they are free together, so a battle may pass without it: up to three.
            // (Widow and Captain start one behind the other, as they keep within the team-up's 3.4 m; the calm needs the Hulk
            // out: Banner falls to the Widow's first blow, and she outlasts the Hulk's blows meanwhile; Thor stands east of Loki,
            // a little askew, so that both are free within the clash's 3.5 m whichever ring his unit id puts Loki's illusions on;
            // the Boxers stand 40 m off the web combo's pair, so that Spider-Man, with none yet in his reach, is free while the
            // Captain's first shield flies.)
            for (int battle = 0; battle < 3 && started < 0f; battle++)
            {
                GameHost.EnterBattleMap();
                Put(red, Team.Red);
                Put(blue, Team.Blue);
                Engine.Run(0.5f);
                GameHost.StartBattle();
                var live = new HashSet<Component>();
                for (float t = 0; t < 14f && (started < 0f || Time.time < started + 2f); t += 1f / 60f)
                {
                    Engine.Step(1f / 60f);
                    foreach (Component c in Chainloader.ManagerObject.GetComponents<Component>())
                        if (c.GetType().Name == scene && live.Add(c)) { starts++; if (started < 0f) started = Time.time; }
                    if (started >= 0f && cooldown < 0f) cooldown = ready.Where(k => k.Key.StartsWith(definition + ":")).Select(k => k.Value).DefaultIfEmpty(-1f).First();
                }
            }
            Assert.True(started >= 0f, definition + " never started");
            Assert.Equal(1, starts);
            Assert.InRange(cooldown - started, 15f, 35f);
        }
    }
}
