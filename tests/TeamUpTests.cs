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
            var scenes = Scenes(new[] { "Captain America" }, new[] { "Spider-Man" }, 20f);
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
    }
}
