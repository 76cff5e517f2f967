// Doctor Octopus's tentacle programs (ArmCmd runs of OckController) in a fight against native units.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Landfall.TABS;
using UnityEngine;
using Xunit;

namespace Tests
{
    [Collection("host")]
    public sealed class OckTests
    {
        const BindingFlags Any = BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        static readonly Assembly Goblin = Assembly.Load("MarvelPrototype.GreenGoblin");
        readonly Host host;
        public OckTests(Host host) { this.host = host; }

        [Fact]
        public void DoctorOctopusPushesSweepsThrustsSmashesPunchesAndHoldsAFoeUpAgainstTheArchers()
        {
            // Each program's own damage, as one step's health drop of a foe; the push waits for a foe right under his chest, so up to five
            // fights of 30 s are watched.
            float[] want = new[] { "PushDamage", "SweepDamage", "ThrustDamage", "SmashDamage", "PunchDamage" }
                .Select(k => (float)Goblin.GetType("MarvelPrototype.GreenGoblin.OckRules").GetField(k, Any).GetValue(null)).ToArray();
            var seen = new HashSet<float>();
            bool shield = false;
            Func<bool> done = () => shield && want.All(seen.Contains);
            for (int fight = 0; fight < 5 && !done(); fight++)
            {
                GameHost.EnterBattleMap();
                Component ock = Host.Part(GameHost.Place("Doctor Octopus / Otto Octavius", Team.Red, new Vector3(0f, 0f, -6f)), "OckController");
                Unit[] foes = new[] { "Boxer", "Boxer", "Boxer", "Boxer", "Archer", "Archer" }.Select((n, i) => GameHost.Place(n, Team.Blue, new Vector3(i * 2f - 5f, 0f, 6f))).ToArray();
                foreach (Unit u in foes) u.data.health = u.data.maxHealth = 1500f;   // none falls, so every program finds a foe
                Engine.Run(0.5f);
                GameHost.StartBattle();
                var grabs = (IList)ock.GetType().GetField("grabs", Any).GetValue(ock);
                for (float end = Time.time + 30f; Time.time < end && !done(); )
                {
                    float[] was = foes.Select(u => u.data.health).ToArray();
                    Engine.Step(1f / 60f);
                    for (int i = 0; i < foes.Length; i++) seen.Add(Mathf.Round(was[i] - foes[i].data.health));
                    // Only the hostage shield keeps its catch held (KeepDead).
                    shield |= grabs.Cast<object>().Any(g => (bool)g.GetType().GetField("KeepDead").GetValue(g));
                }
                foreach (Unit u in foes) u.data.healthHandler.Die(null);
                for (float end = Time.time + 20f; Time.time < end && GameHost.State.GameState == Landfall.TABS.GameState.GameState.BattleState; ) Engine.Step(1f / 60f);
            }
            Assert.All(want, d => Assert.Contains(d, seen));
            Assert.True(shield);
        }

        [Fact]
        public void DoctorOctopusStrikesTheGoblinsGliderWithATentacle()
        {
            // A tentacle takes 80 from a mounted glider in one step; the strike comes by chance, so up to three fights are watched.
            Type type = Goblin.GetType("MarvelPrototype.GreenGoblin.GoblinGlider");
            float was = -1f;
            bool struck = false;
            for (int fight = 0; fight < 3 && !struck; fight++)
                Example.Program.Battle(new[] { "Doctor Octopus / Otto Octavius" }, new[] { "Green Goblin / Norman Osborn" }, 30f, () =>
                {
                    var glider = UnityEngine.Object.FindObjectsOfType(type).FirstOrDefault();
                    float hp = glider ? (float)type.GetField("HP", Any).GetValue(glider) : -1f;
                    struck |= was - hp == 80f;
                    was = hp;
                });
            Assert.True(struck);
        }
    }
}
