// Wolverine, Venom and Doctor Strange through the loaded host, then the rules their moves rest on: Wolverine's
// berserk, regeneration and counters, the symbiote's infection verdicts and weaknesses, Strange's lethal-hit clock.
using System;
using System.Linq;
using System.Reflection;
using Landfall.TABS;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// This class shares the "host" collection with VillainTests, so both run against one loaded
    /// host and never in parallel.
    /// </summary>
    [Collection("host")]
    public sealed class WolverineVenomStrangeTests
    {
        readonly Host host;
        public WolverineVenomStrangeTests(Host host) { this.host = host; }

        /// <summary>
        /// The plug-in's types are reached only by reflection, through this assembly handle, which
        /// is loaded once for the class.
        /// </summary>
        static readonly Assembly Marvel = Assembly.Load("MarvelPrototype");
        /// <summary>
        /// Passing true makes a misspelled type name throw at once instead of returning null.
        /// </summary>
        static Type T(string name) { return Marvel.GetType("MarvelPrototype." + name, true); }
        static object Rule(string type, string method, params object[] args)
        {
            // The method is matched by name and argument count alone, across public and non-public
            // statics, so two overloads with the same count would make Single throw; the boxed
            // arguments must already have the parameter types (float, not double).
            return T(type).GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                .Single(m => m.Name == method && m.GetParameters().Length == args.Length).Invoke(null, args);
        }
        /// <summary>
        /// Enum names are parsed against the plug-in's own enum type, so the expected value
        /// compares equal to the boxed enum a rule returns.
        /// </summary>
        static object E(string type, string value) { return Enum.Parse(T(type), value); }
        /// <summary>
        /// This reads an instance field, public or not, from the object's runtime type and casts
        /// it; a wrong field name makes GetValue run on null and throw a NullReferenceException.
        /// </summary>
        static T2 F<T2>(object on, string field) { return (T2)on.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(on); }

        [Fact]
        public void WolverineExtendsHisClawsCutsDownBoxersAndRegenerates()
        {
            // He starts hurt (above his rage), so his regeneration has health to restore: the Boxers fall before they land a blow.
            var units = Staged(12f, "Wolverine / Logan", new Vector3(0f, 0f, -6f), new[] { new Vector3(-2.5f, 0f, 6f), new Vector3(0f, 0f, 6f), new Vector3(2.5f, 0f, 6f) }, 1f, 100f,
                before: us => us[0].data.health = 1000f);
            // The Boxers are size 1 with 100 health, and Wolverine starts at 1000, so his survival
            // and their three deaths come from the fight itself.
            Component controller = Host.Part(units[0], "WolverineController");
            Assert.NotNull(Host.Part(units[0], "WolverineVisual"));
            Assert.True(units[0].data.health > 0f);
            Assert.All(units.Skip(1), u => Assert.True(u.dead));
            Assert.True(F<int>(controller, "Hits") >= 3);
            Assert.True(F<float>(controller, "Healed") > 0f);
            Assert.True(Engine.Roots().Count(g => g.name.StartsWith("Marvel_Wolverine_Claw_")) >= 6);
            Component body = Host.Part(units[0], "WolverineBody");
            Assert.True(F<int>(body, "Total") > 0);
        }

        [Fact]
        public void WolverineCountersWhenADodgeGoesUnpunished()
        {
            // Three sturdy Boxers, and he sturdier (never berserk, so he keeps dodging): when a roll ends with nothing punished,
            // his next move is a counter. A fight may pass without one: up to three.
            int counters = 0;
            // The loop stops at the first fight that records a counter, or after three fights.
            for (int fight = 0; fight < 3 && counters == 0; fight++)
            {
                var units = Staged(30f, "Wolverine / Logan", new Vector3(0f, 0f, -6f), new[] { new Vector3(-2.5f, 0f, 6f), new Vector3(0f, 0f, 6f), new Vector3(2.5f, 0f, 6f) }, 1f, 3000f,
                    before: us => us[0].data.health = us[0].data.maxHealth = 10000f);
                counters = F<int>(Host.Part(units[0], "WolverineController"), "Counters");
            }
            Assert.True(counters > 0);
        }

        [Fact]
        public void VenomLeapsMaulsAndKillsSeveralBoxers()
        {
            var units = host.Battle(10f, new[] { "Venom / Eddie Brock" }, new[] { "Boxer", "Boxer", "Boxer" });
            Component venom = Host.Part(units[0], "VenomController");
            Assert.NotNull(Host.Part(units[0], "VenomVisual"));
            // The "!u" part also accepts a Boxer whose Unity object was destroyed, which compares
            // false, as beaten.
            Assert.All(units.Skip(1), u => Assert.True(!u || u.dead));
            Assert.True(F<int>(venom, "Hits") >= 2);
            // Either move counts, so at least one leap or one maul must have landed.
            Assert.True(F<int>(venom, "Leaps") + F<int>(venom, "Mauls") >= 1);
        }

        [Fact]
        public void StrangeTurnsArrowsToButterfliesAndDefeatsMeleeAndRangedUnits()
        {
            var units = host.Battle(10f, new[] { "Doctor Strange / Stephen Strange" }, new[] { "Boxer", "Boxer", "Archer" });
            Assert.NotNull(Host.Part(units[0], "StrangeController"));
            Assert.NotNull(Host.Part(units[0], "StrangeImmunity"));
            Assert.False(units[0].dead);
            Assert.All(units.Skip(1), u => Assert.True(u.dead));
            Component shield = Host.Part(units[0], "StrangeTransmutation");
            Assert.True(F<int>(shield, "Intercepted") >= 1);
            // The Archer's arrows must be caught through the adapter named "TABS ProjectileHit";
            // ByAdapter keys the interceptions by adapter name.
            Assert.Contains("TABS ProjectileHit", F<System.Collections.Generic.Dictionary<string, int>>(shield, "ByAdapter").Keys);
        }

        [Fact]
        public void WolverineRegeneratesAtTheCombatCalmAndBerserkRates()
        {
            // 2300 max HP, rates 3 % / 6 % / 5 % per second.
            Assert.Equal(69.0, (double)(float)Rule("WolverineRules", "RegenPerSecond", 2300f, 0.5f, 1f, 0.03f, 0.06f, 0.05f), 2);
            // At the same 0.5 health ratio, the third argument 4 instead of 1 switches to the 6 %
            // rate: 2300 × 0.06 = 138, where 1 gives 2300 × 0.03 = 69.
            Assert.Equal(138.0, (double)(float)Rule("WolverineRules", "RegenPerSecond", 2300f, 0.5f, 4f, 0.03f, 0.06f, 0.05f), 2);
            // A ratio of 0.2 is berserk, below 0.3, so the 5 % rate applies whatever the third
            // argument is: 2300 × 0.05 = 115.
            Assert.Equal(115.0, (double)(float)Rule("WolverineRules", "RegenPerSecond", 2300f, 0.2f, 1f, 0.03f, 0.06f, 0.05f), 2);
            // At full health, ratio 1, nothing is regenerated.
            Assert.Equal(0f, (float)Rule("WolverineRules", "RegenPerSecond", 2300f, 1f, 10f, 0.03f, 0.06f, 0.05f));
            // The berserk line is strict: 0.29 is berserk and 0.3 is not.
            Assert.True((bool)Rule("WolverineRules", "Berserk", 0.29f));
            Assert.False((bool)Rule("WolverineRules", "Berserk", 0.3f));
        }

        [Fact]
        public void WolverineCountersAndFinishersFollowTheThreat()
        {
            // With the first flag true and 3, Counter picks CounterCross; with false, 2 gives
            // CounterDouble and 1 gives CounterQuick.
            Assert.Equal(E("WolverineMove", "CounterCross"), Rule("WolverineRules", "Counter", true, 3));
            Assert.Equal(E("WolverineMove", "CounterDouble"), Rule("WolverineRules", "Counter", false, 2));
            Assert.Equal(E("WolverineMove", "CounterQuick"), Rule("WolverineRules", "Counter", false, 1));
            // A first argument of 2.5, the giant's size in the latch test, selects GiantHunter; at
            // 1, the last argument chooses between PredatorTakedown (0) and XSlash (1).
            Assert.Equal(E("WolverineMove", "GiantHunter"), Rule("WolverineRules", "Finisher", 2.5f, false, 0));
            Assert.Equal(E("WolverineMove", "PredatorTakedown"), Rule("WolverineRules", "Finisher", 1f, false, 0));
            Assert.Equal(E("WolverineMove", "XSlash"), Rule("WolverineRules", "Finisher", 1f, false, 1));
            // The same 20 against 100 is eligible only while the last flag is true.
            Assert.True((bool)Rule("WolverineRules", "FinisherEligible", 20f, 100f, true));
            Assert.False((bool)Rule("WolverineRules", "FinisherEligible", 20f, 100f, false));
        }

        [Fact]
        public void SymbioteRefusesHostsStrangeAndCostlyUnitsAndCapsVictims()
        {
            // A boxed long? with a value boxes as a plain long, which reflection accepts for a
            // long? parameter; 80 passes the cost check while 65535, Galactus' price, is refused
            // as TooExpensive.
            long? cheap = 80L;
            Assert.Equal(E("InfectionVerdict", "AlreadyHost"), Rule("SymbioteRules", "Check", false, cheap, true, false, false, true));
            Assert.Equal(E("InfectionVerdict", "ImmuneStrange"), Rule("SymbioteRules", "Check", true, (long?)0L, false, false, true, true));
            Assert.Equal(E("InfectionVerdict", "TooExpensive"), Rule("SymbioteRules", "Check", false, (long?)65535L, false, false, true, true));
            Assert.Equal(E("InfectionVerdict", "Allowed"), Rule("SymbioteRules", "Check", false, cheap, false, false, true, true));
            // With a count of 4 in the third argument, VictimRoute reports CapReached.
            Assert.Equal(E("InfectionVerdict", "CapReached"), Rule("SymbioteRules", "VictimRoute", true, false, 4, 0));
            Assert.Equal(E("InfectionVerdict", "NotOriginalVenom"), Rule("SymbioteRules", "VictimRoute", true, true, 0, 0));
        }

        [Fact]
        public void VenomIsWeakToFireAndSound()
        {
            // The inputs are lower-case unit descriptions: the word "sonic" or "fire" in one
            // selects that weakness, and a Boxer has none.
            Assert.Equal(E("VenomWeakness", "Sonic"), Rule("VenomRules", "Classify", "hawkeye / clint barton sonic arrow"));
            Assert.Equal(E("VenomWeakness", "Fire"), Rule("VenomRules", "Classify", "maestro fire bolt"));
            Assert.Equal(E("VenomWeakness", "None"), Rule("VenomRules", "Classify", "boxer"));
        }

        [Fact]
        public void StrangeRewindsFiveLethalHitsAwakensOnTheSixthAndDiesOnTheSeventh()
        {
            // Passing true lets Activator call a non-public parameterless constructor.
            object clock = Activator.CreateInstance(T("StrangeDeathClock"), true);
            MethodInfo lethal = clock.GetType().GetMethod("OnLethal", BindingFlags.Instance | BindingFlags.NonPublic);
            MethodInfo tick = clock.GetType().GetMethod("Tick", BindingFlags.Instance | BindingFlags.NonPublic);
            float now = 0f;
            var results = new System.Collections.Generic.List<string>();
            for (long hit = 1; hit <= 7; hit++)
            {
                // Each blow gets its own id, 1 to 7, and is reported at the current clock time.
                results.Add(lethal.Invoke(clock, new object[] { hit, now }).ToString());
                // The same blow reported twice, and a blow during the rewind, use no escape.
                if (hit == 1) Assert.Equal("Ignore", lethal.Invoke(clock, new object[] { hit, now }).ToString());
                // The blow with id 100, only 0.1 s after the first, lands while that rewind is
                // still running, so it is ignored and does not use up an escape.
                if (hit == 1) Assert.Equal("Ignore", lethal.Invoke(clock, new object[] { 100L, now + 0.1f }).ToString());
                // A 3 s gap, followed by a Tick, ends each rewind before the next blow, so every
                // blow from 1 to 7 counts.
                now += 3f;
                tick.Invoke(clock, new object[] { now });
            }
            Assert.Equal(new[] { "Rewind", "Rewind", "Rewind", "Rewind", "Rewind", "Awaken", "Die" }, results);
        }
        [Fact]
        public void EffectsQualityCutsTheButterflyAndFragmentBudgetButNotRunesOrPortals()
        {
            // Quality is a static field that other tests also see, so its value is saved here and
            // restored in the finally block.
            FieldInfo quality = T("MarvelVfx").GetField("Quality", BindingFlags.Static | BindingFlags.NonPublic);
            MethodInfo cap = T("MarvelVfx").GetMethod("Cap", BindingFlags.Static | BindingFlags.NonPublic);
            object before = quality.GetValue(null);
            try
            {
                quality.SetValue(null, E("EffectsQuality", "Low"));
                // At Low, butterflies are capped at 48 and fragments at 27, while the Rune cap of
                // 40 is left as it is.
                Assert.Equal(48, cap.Invoke(null, new[] { E("VfxKind", "Butterfly") }));
                Assert.Equal(27, cap.Invoke(null, new[] { E("VfxKind", "Fragment") }));
                Assert.Equal(40, cap.Invoke(null, new[] { E("VfxKind", "Rune") }));
                // Scaled keeps a count of 1 at 1 at Low, so a single effect is not scaled away.
                Assert.Equal(1, Rule("MarvelVfx", "Scaled", 1));
                quality.SetValue(null, E("EffectsQuality", "Medium"));
                // At Medium the butterfly cap doubles to 96, and the portal cap is 16.
                Assert.Equal(96, cap.Invoke(null, new[] { E("VfxKind", "Butterfly") }));
                Assert.Equal(16, cap.Invoke(null, new[] { E("VfxKind", "Portal") }));
            }
            finally { quality.SetValue(null, before); }
        }
        // A battle with blue spawned where the test puts it (at a size and health), after scenery such as a wall.
        static System.Collections.Generic.List<Unit> Staged(float seconds, string red, Vector3 redAt, Vector3[] blueAt, float size, float health,
            Action scenery = null, Action<System.Collections.Generic.List<Unit>> before = null, Action<System.Collections.Generic.List<Unit>> each = null)
        {
            // Scenery is built before any unit is placed, so a wall already stands when the fight
            // begins.
            GameHost.EnterBattleMap();
            scenery?.Invoke();
            // The list order is fixed: the red unit first, then the Boxers in blueAt order, so
            // tests index it as units[0] and us[1].
            var units = new System.Collections.Generic.List<Unit> { GameHost.Place(red, Team.Red, redAt) };
            foreach (Vector3 at in blueAt)
            {
                // Every blue unit is a Boxer facing -z, toward a red unit placed at negative z,
                // and spawned at the given size.
                GameHost.Find("Boxer").Spawn(at, Quaternion.LookRotation(Vector3.back), Team.Blue, out Unit u, size);
                // Setting both health fields makes the chosen health this Boxer's full health.
                u.data.health = u.data.maxHealth = health;
                units.Add(u);
            }
            // The units get half a second before the before hook runs and the battle starts.
            Engine.Run(0.5f);
            before?.Invoke(units);
            GameHost.StartBattle();
            float end = Time.time + seconds;
            // Steps run at 1/60 s and stop when the time is up or the game leaves the battle
            // state; the each hook runs after every step.
            while (Time.time < end && GameHost.State.GameState == Landfall.TABS.GameState.GameState.BattleState) { Engine.Step(1f / 60f); each?.Invoke(units); }
            // One more second runs after the battle, before the units are returned.
            Engine.Run(1f);
            return units;
        }
        /// <summary>
        /// Symbiote hosts are found by the component's type name, because the plug-in's types are
        /// not referenced at compile time.
        /// </summary>
        static Component[] Hosts() { return UnityEngine.Object.FindObjectsOfType<Component>().Where(c => c.GetType().Name == "SymbioteHost").ToArray(); }

        [Fact]
        public void WolverineLatchesOntoAGiantAndFinishesItAsTheGiantHunter()
        {
            // A Boxer two and a half times his size, already down to a fifth of its health.
            var units = Staged(10f, "Wolverine / Logan", new Vector3(0f, 0f, -6f), new[] { new Vector3(0f, 0f, 6f) }, 2.5f, 1500f, before: us => us[1].data.health = 300f);
            Component wolverine = Host.Part(units[0], "WolverineController");
            Assert.True(F<int>(wolverine, "Latches") >= 1);
            Assert.Equal("GiantHunter", F<string>(wolverine, "LastFinisher"));
            Assert.True(units[1].dead);
        }

        [Fact]
        public void VenomClimbsAWallBetweenHimAndHisPreyAndPouncesFromIt()
        {
            // The wall is 10 wide and 4 tall, centred at y 2 so it stands on the ground, and sits
            // at z -2 between Venom (z -6) and the Boxers (z 6); a height of 4 at size 1 is one
            // that Climbable accepts.
            var units = Staged(10f, "Venom / Eddie Brock", new Vector3(0f, 0f, -6f), new[] { new Vector3(-1.25f, 0f, 6f), new Vector3(1.25f, 0f, 6f) }, 1f, 100f,
                () => { var wall = new GameObject("Wall").AddComponent<BoxCollider>(); wall.transform.position = new Vector3(0f, 2f, -2f); wall.size = new Vector3(10f, 4f, 0.5f); });
            Component venom = Host.Part(units[0], "VenomController");
            Assert.True(F<int>(venom, "Climbs") >= 1);
            Assert.True(F<int>(venom, "WallPounces") >= 1);
        }

        [Fact]
        public void VenomLashesTendrilsDevoursAndHisVictimsRiseAsSymbioteHostsWhenVictimInfectionIsOn()
        {
            // VictimInfection is a static switch, so it is reset in the finally block even if an
            // assertion fails.
            FieldInfo on = T("SymbioteInfection").GetField("VictimInfection", BindingFlags.Static | BindingFlags.NonPublic);
            on.SetValue(null, true);   // [Venom] VictimInfection = true
            try
            {
                // Two Boxers in his tendrils' reach (leaping at them would carry him past), and a sturdy one far off, so the battle lasts while the victims rise.
                var units = Staged(10f, "Venom / Eddie Brock", new Vector3(0f, 0f, -6f),
                    new[] { new Vector3(-1.25f, 0f, 0f), new Vector3(1.25f, 0f, 0f), new Vector3(0f, 0f, 40f) }, 1f, 100f,
                    before: us => us[3].data.health = us[3].data.maxHealth = 3000f);
                Component venom = Host.Part(units[0], "VenomController");
                Assert.True(F<int>(venom, "BarrageHits") >= 1);
                Assert.True(F<int>(venom, "Devours") >= 1);
                // Hosts whose Route is VenomKill are the risen victims; each must be bonded, on
                // Venom's red team, and their number must equal his VictimHosts count.
                Component[] risen = Hosts().Where(h => F<object>(h, "Route").ToString() == "VenomKill").ToArray();
                Assert.NotEmpty(risen);
                Assert.All(risen, h => { Assert.True(F<bool>(h, "Bonded")); Assert.Equal(Team.Red, h.GetComponent<Unit>().Team); });
                Assert.Equal(risen.Length, F<int>(venom, "VictimHosts"));
            }
            finally { on.SetValue(null, false); }
        }

        [Fact]
        public void WhenVenomDiesHisSymbioteFliesToHisKillerAndBondsOnVenomsTeam()
        {
            var units = Staged(8f, "Venom / Eddie Brock", new Vector3(0f, 0f, -6f), new[] { new Vector3(-1.25f, 0f, 6f), new Vector3(1.25f, 0f, 6f) }, 1f, 5000f,
                before: us => us[0].data.health = 30f);
            Assert.True(units[0].data.Dead);
            // Exactly one host, with Route LastHost, must exist, and it must be one of the blue
            // Boxers, now turned red.
            Component host1 = Hosts().Single(h => F<object>(h, "Route").ToString() == "LastHost");
            Assert.True(F<bool>(host1, "Bonded"));
            Assert.Equal(Team.Red, host1.GetComponent<Unit>().Team);
            Assert.Contains(host1.GetComponent<Unit>(), units.Skip(1));
        }

        [Fact]
        public void StrangeRaisesHisShieldPortalsAwayAndStrikesWithHisCloakWhenBoxersCloseIn()
        {
            // Six Boxers far off are placed in a ring round him once his spells' opening delays (up to 2.5 s) are over:
            // Boxers walking up never catch him.
            var far = Enumerable.Range(0, 6).Select(i => new Vector3((i - 2.5f) * 2.5f, 0f, 40f)).ToArray();
            // The value -1 means the first step has not run yet; the first step records its time,
            // and float.MaxValue marks that the ring has already been placed.
            float start = -1f;
            var units = Staged(8f, "Doctor Strange / Stephen Strange", Vector3.zero, far, 1f, 2000f, each: us =>
            {
                if (start < 0f) start = Time.time;
                // 2.6 s is past the longest 2.5 s spell delay, and the ring is placed only once.
                if (start == float.MaxValue || Time.time < start + 2.6f) return;
                start = float.MaxValue;
                Vector3 at = us[0].data.mainRig.position;
                for (int i = 1; i < us.Count; i++)
                {
                    // Boxer i is moved to 2.2 units from Strange at i × 60 degrees, so the six
                    // evenly surround him; delta.y is zeroed so only the ground position changes.
                    Vector3 delta = at + Quaternion.AngleAxis(i * 60f, Vector3.up) * Vector3.forward * 2.2f - us[i].data.mainRig.position;
                    delta.y = 0f;
                    // Every rigidbody gets the same shift, so each Boxer is moved whole and keeps
                    // its pose.
                    foreach (Rigidbody r in us[i].GetComponentsInChildren<Rigidbody>()) r.position += delta;
                }
            });
            Component strange = Host.Part(units[0], "StrangeController");
            // A guardUntil time above zero shows the shield was raised at some point.
            Assert.True(F<float>(strange, "guardUntil") > 0f);
            Assert.True(F<int>(strange, "Portals") >= 1);
            Assert.True(F<int>(strange, "CloakStrikes") >= 1);
        }

        [Fact]
        public void VenomClimbsOnlySteepWallsOfAClimbableHeight()
        {
            // At a third argument of 1, a height of 4 is climbable, but a first argument of 0.9, a
            // height of 1, or a height of 15 is not.
            Assert.True((bool)Rule("VenomRules", "Climbable", 0f, 4f, 1f));
            Assert.False((bool)Rule("VenomRules", "Climbable", 0.9f, 4f, 1f));
            Assert.False((bool)Rule("VenomRules", "Climbable", 0f, 1f, 1f));
            Assert.False((bool)Rule("VenomRules", "Climbable", 0f, 15f, 1f));
            // The same height of 15 passes when the third argument is 2, so the upper height limit
            // grows with it.
            Assert.True((bool)Rule("VenomRules", "Climbable", 0f, 15f, 2f));
        }
    }
}
