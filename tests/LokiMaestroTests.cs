// Loki and Maestro: their summons through the blueprint's 5-argument Spawn and the game's team
// state, their moves against native units, and the rules those rest on.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Landfall.TABS;
using UnityEngine;
using Xunit;

namespace Tests
{
    [Collection("host")]
    public sealed class LokiMaestroTests
    {
        readonly Host host;
        public LokiMaestroTests(Host host) { this.host = host; }

        /// <summary>
        /// The mod's types are reached by reflection; T passes throwOnError true, so a wrong type
        /// name fails the test at once instead of giving null.
        /// </summary>
        static readonly Assembly Marvel = Assembly.Load("MarvelPrototype");
        /// <summary>
        /// Covers private, static and instance members, so the helpers can reach internal state.
        /// </summary>
        const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        static Type T(string name) { return Marvel.GetType("MarvelPrototype." + name, true); }
        /// <summary>
        /// The true argument allows a non-public parameterless constructor.
        /// </summary>
        static object New(string type) { return Activator.CreateInstance(T(type), true); }
        /// <summary>
        /// Chooses a method by name and argument count only, so Single throws if two overloads have
        /// the same count; when a Type is passed, a static method is invoked with a null target.
        /// </summary>
        static object Call(object on, string method, params object[] args)
        {
            Type t = on as Type ?? on.GetType();
            return t.GetMethods(All).Single(m => m.Name == method && m.GetParameters().Length == args.Length).Invoke(on is Type ? null : on, args);
        }
        /// <summary>
        /// Tries a field first and then a property; if neither exists, GetProperty returns null and
        /// the call throws, so a renamed member fails the test.
        /// </summary>
        static object Get(object on, string member)
        {
            Type t = on.GetType();
            FieldInfo f = t.GetField(member, All);
            return f != null ? f.GetValue(on) : t.GetProperty(member, All).GetValue(on);
        }
        /// <summary>
        /// Parses the member name on the mod's enum type, so a renamed member throws here.
        /// </summary>
        static object Enum(string type, string value) { return System.Enum.Parse(T(type), value); }

        /// <summary>The host's battle, with a call after every frame (the battle time) so a test can act mid-battle.</summary>
        static List<Unit> Fight(string[] red, string[] blue, float seconds, Action<float> each)
        {
            // -1 means not yet started; the first frame sets start one 60 Hz frame back, so the
            // first callback sees t = 1/60 s rather than 0. For example, a first frame at
            // Time.time 3.0 gives start 2.9833 and t 0.0167.
            float start = -1f;
            return Example.Program.Battle(red, blue, seconds, () => { if (start < 0f) start = Time.time - 1f / 60f; each(Time.time - start); });
        }

        [Fact]
        public void LokiOpensTheChitauriInvasionWhoseSummonsFightAndAreClearedAtBattleEnd()
        {
            // Null before the first fight, so the loop condition always lets at least one fight
            // run.
            List<Unit> units = null;
            string log = null;
            // Taking the last Boxer under his control ends the battle with that Boxer alive, so up to three fights are watched.
            for (int fight = 0; fight < 3 && (units == null || !units.Skip(1).All(u => u.dead)); fight++)
            {
                // The log grows across all tests, so each fight's output is taken as the tail that
                // starts at this length.
                int before = host.Log.ToString().Length;
                // One Loki fights four Boxers for 14 seconds; the asserts below treat units[0] as
                // Loki.
                units = host.Battle(14f, new[] { "Loki" }, new[] { "Boxer", "Boxer", "Boxer", "Boxer" });
                log = host.Log.ToString().Substring(before);
            }
            Assert.NotNull(Host.Part(units[0], "LokiController"));
            Assert.NotNull(Host.Part(units[0], "LokiEnergySystem"));
            Assert.Contains("Loki opening Chitauri invasion started", log);
            Assert.Contains("LOKI_SUMMON_RETIRED", log);
            Assert.False(units[0].dead);
            // Only the last fight's units and log are checked; the loop stops early once every
            // Boxer in a fight has died.
            Assert.All(units.Skip(1), u => Assert.True(u.dead));
            // No summoned-unit component may remain on any active object after the battle.
            Assert.Empty(UnityEngine.Object.FindObjectsOfType(T("LokiSummonedUnit")));
        }

        [Fact]
        public void LokiMindControlsABoxerThatReturnsToItsTeamAfterTheBattle()
        {
            List<Unit> units = null;
            System.Text.RegularExpressions.Match controlled = null;
            // The control comes by chance (Loki free while a Boxer is within his reach), so up to three fights are watched.
            for (int fight = 0; fight < 3 && !(controlled?.Success ?? false); fight++)
            {
                int before = host.Log.ToString().Length;
                // Eight Boxers instead of four put more foes within his reach.
                units = host.Battle(14f, new[] { "Loki" }, Enumerable.Repeat("Boxer", 8).ToArray());
                string log = host.Log.ToString().Substring(before);
                // Captures the instance ID of the controlled unit and requires originalTeam=1 and
                // seconds=15; Groups[1] is then matched against GetInstanceID.
                controlled = System.Text.RegularExpressions.Regex.Match(log, @"LOKI_MIND_CONTROLLED unit=(\d+), originalTeam=1, seconds=15");
            }
            Assert.True(controlled.Success);
            // Single fails if the logged ID matches no unit or more than one.
            Unit victim = units.Single(u => u.GetInstanceID().ToString() == controlled.Groups[1].Value);
            // After the battle the victim must be back on the Boxers' side, and no control
            // component may remain.
            Assert.Equal(Team.Blue, victim.Team);
            Assert.Empty(UnityEngine.Object.FindObjectsOfType(T("LokiMindControlled")));
        }

        [Fact]
        public void LokiSummonBudgetRefusesASummonPastItsCap()
        {
            // The budget is tested on its own, outside any battle.
            object budget = New("LokiSummonBudget");
            object illusion = Enum("LokiSummonKind", "Illusion"), soldier = Enum("LokiSummonKind", "Soldier");
            // Three illusions are granted and a fourth is refused, so three is the cap with the
            // other arguments at 0 and false.
            for (int i = 0; i < 3; i++) Assert.True((bool)Call(budget, "Acquire", illusion, 0, false));
            Assert.False((bool)Call(budget, "Acquire", illusion, 0, false));
            // Releasing one illusion frees exactly one slot, so the next request is granted.
            Call(budget, "Release", illusion);
            Assert.True((bool)Call(budget, "Acquire", illusion, 0, false));
            // A soldier is refused with 32 as the second argument, and also with true as the third
            // while the second is 0.
            Assert.False((bool)Call(budget, "Acquire", soldier, 32, false));
            Assert.False((bool)Call(budget, "Acquire", soldier, 0, true));
        }

        [Fact]
        public void ChitauriWavesBringSoldiersAndChariotsAndALeviathanInTheFourthWave()
        {
            // The binding flags let CreateInstance reach a non-public constructor that takes one
            // float, passed 0 here.
            object clock = Activator.CreateInstance(T("LokiInvasionClock"), All, null, new object[] { 0f }, null);
            var kinds = new List<string>();
            // Steps the clock from 0 to 100 seconds in 0.05-second ticks, which is 2000 ticks, and
            // records each non-null kind with the clock's Wave number at that moment.
            for (float now = 0f; now < 100f; now += 0.05f)
            {
                object k = Call(clock, "Tick", now, true);
                if (k != null) kinds.Add(Get(clock, "Wave") + ":" + k);
            }
            // The first four spawns alternate Soldier then Chariot across waves 1 and 2.
            Assert.Equal(new[] { "1:Soldier", "1:Chariot", "2:Soldier", "2:Chariot" }, kinds.Take(4));
            Assert.Contains("4:Leviathan", kinds);
            // Exactly one Leviathan appears in the whole run.
            Assert.Single(kinds, k => k.EndsWith("Leviathan"));
            // After the run, Tick returns null at 200 and at 300 seconds, whichever way the flag
            // is set.
            Assert.Null(Call(clock, "Tick", 200f, false));
            Assert.Null(Call(clock, "Tick", 300f, true));
        }

        [Fact]
        public void LokiMindControlLastsFifteenSecondsExceptOnHeavyOrMuchHeavierUnits()
        {
            Type rules = T("LokiRules");
            // ControlTime is static, so Call receives the Type and invokes it with a null target;
            // a first argument of 1 with all flags false gives 15 seconds.
            Assert.Equal(15f, (float)Call(rules, "ControlTime", 1f, 100f, false, false, false));
            // Raising only the first argument to 4.5 drops the result to 0.
            Assert.Equal(0f, (float)Call(rules, "ControlTime", 4.5f, 100f, false, false, false));
            // Setting the third and fifth flags gives 0 even when the first argument is 1.
            Assert.Equal(0f, (float)Call(rules, "ControlTime", 1f, 100f, true, false, true));
            // NaN in the first argument gives 0 rather than spreading into the result.
            Assert.Equal(0f, (float)Call(rules, "ControlTime", float.NaN, 100f, false, false, false));
        }

        [Fact]
        public void LokiChoosesTheUltimateOnceThenMindControlBeforeTheStaff()
        {
            object clock = New("LokiClock");
            // Fields are set on this one object by reflection, and the same object is passed to
            // every Select.
            object s = Activator.CreateInstance(T("LokiSituation"));
            void Set(string f, object v) { s.GetType().GetField(f, All).SetValue(s, v); }
            // A foe at distance 1, inside a melee reach of 2.4, with CanMind set.
            Set("Distance", 1f); Set("MeleeReach", 2.4f); Set("CanMind", true);
            // At time 1 the ultimate is the first choice.
            object first = Call(clock, "Select", s, 1f);
            Assert.Equal("ChitauriUltimate", first.ToString());
            // Begin must accept the ultimate, and Finish must close it before the next Select.
            Assert.True((bool)Call(clock, "Begin", first, 1f));
            Call(clock, "Finish");
            // One second later the ultimate is not picked again; mind control comes next.
            Assert.Equal("MindControl", Call(clock, "Select", s, 2f).ToString());
            Set("CanMind", false);
            // At the same time with CanMind cleared, the staff melee is chosen.
            Assert.Equal("StaffMelee", Call(clock, "Select", s, 2f).ToString());
        }

        [Fact]
        public void MaestroHoldsCourtOnHisThroneWithMinisterAndWarDogAndClearsThemAtBattleEnd()
        {
            int before = host.Log.ToString().Length;
            // Filled in by the frame hook and checked after the battle.
            Quaternion dogPose = Quaternion.identity, ownPose = Quaternion.identity;
            bool checkedJoints = false;
            List<Unit> units = Fight(new[] { "Maestro / Raid Boss" }, new[] { "Boxer", "Boxer", "Boxer", "Boxer" }, 8f, t =>
            {
                // Waits until the War Dog exists; checkedJoints makes the joint check run only
                // once.
                Component dog = Owned("GiantWarDog");
                if (checkedJoints || dog == null) return;
                checkedJoints = true;
                // The native joint animation is skipped for the War Dog only.
                AnimationJoint dogJoint = dog.GetComponentInChildren<AnimationJoint>(true), own = UnityEngine.Object.FindObjectsOfType<AnimationJoint>().First(j => j.GetComponentInParent(T("MaestroController")) != null);
                Assert.False(dogJoint.enabled);
                // Both joints get the same 30-degree target and one update each; the dog's target
                // must stay at 30 degrees, while Maestro's returns to identity.
                dogJoint.joint.targetRotation = own.joint.targetRotation = Quaternion.Euler(30f, 0f, 0f);
                dogJoint.BatchedFixedUpdate(); own.BatchedFixedUpdate();
                dogPose = dogJoint.joint.targetRotation; ownPose = own.joint.targetRotation;
            });
            string log = host.Log.ToString().Substring(before);
            // Fails a battle in which the War Dog never appeared and no joint check ran.
            Assert.True(checkedJoints);
            Assert.Equal(Quaternion.Euler(30f, 0f, 0f), dogPose);
            Assert.Equal(Quaternion.identity, ownPose);
            Assert.Contains("kind=Minister", log);
            Assert.Contains("kind=GiantWarDog", log);
            Assert.Contains("MAESTRO_PHASE ThroneCommander", log);
            Assert.NotNull(Host.Part(units[0], "MaestroThroneGuard"));
            // After eight seconds on the throne against four Boxers he must still be at full
            // health.
            Assert.Equal(units[0].data.maxHealth, units[0].data.health);
            Assert.All(units.Skip(1), u => Assert.True(u.dead));
            Assert.Empty(UnityEngine.Object.FindObjectsOfType(T("MaestroOwnedUnit")));
        }

        [Fact]
        public void MaestroPhasesFollowTheCourtAndOverload()
        {
            // The phase clock is driven directly through Observe and Set, with explicit times.
            object clock = New("MaestroPhaseClock");
            string Phase() { return Get(clock, "Phase").ToString(); }
            // Observe takes three flags, a health value and the time; changing only the second
            // flag moves Personal to StandingToMount.
            Call(clock, "Observe", true, true, true, 18000f, 1f);
            Assert.Equal("Personal", Phase());
            Call(clock, "Observe", true, false, true, 18000f, 2f);
            Assert.Equal("StandingToMount", Phase());
            // Set forces WarDogRider; clearing the third flag then moves it to Dismounting.
            Call(clock, "Set", Enum("MaestroPhase", "WarDogRider"), 3f);
            Call(clock, "Observe", true, false, false, 18000f, 4f);
            Assert.Equal("Dismounting", Phase());
            // PersonalAt completes the dismount at time 5.
            Call(clock, "PersonalAt", 5f);
            Assert.Equal("PersonalCombat", Phase());
            // Dropping the health argument from 18000 to 4000 moves PersonalCombat to
            // RadiationOverload.
            Call(clock, "Observe", true, false, false, 4000f, 6f);
            Assert.Equal("RadiationOverload", Phase());
            // With the first flag false and health 0 the phase becomes Dead, and a later Set to
            // PersonalCombat does not move it out.
            Call(clock, "Observe", false, false, false, 0f, 7f);
            Call(clock, "Set", Enum("MaestroPhase", "PersonalCombat"), 8f);
            Assert.Equal("Dead", Phase());
        }

        [Fact]
        public void MaestroRegeneratesSlowerRightAfterDamageAndNeverPastHisPool()
        {
            object regen = New("MaestroRegeneration");
            // Tick takes a health value, the time, a step and a flag; Assert.Equal's third
            // argument is a precision of three decimals. With no damage taken, a 0.1 step yields
            // 2.6.
            Assert.Equal(2.6f, (float)Call(regen, "Tick", 10000f, 0f, 0.1f, false), 3);
            // 720 damage at time 1.
            Call(regen, "Damage", 720f, 1f);
            // One second after the hit, a 0.5 step yields 0.7 × 1.025, about 0.7175.
            Assert.Equal(0.7f * 1.025f, (float)Call(regen, "Tick", 10000f, 2f, 0.5f, false), 3);
            // With the health argument at 18500, Tick yields 0.
            Assert.Equal(0f, (float)Call(regen, "Tick", 18500f, 9f, 0.1f, false));
            float total = 0f;
            // Runs 10000 more ticks with the flag true. Added to the first two yields, the total
            // must be 1850 to zero decimals, so the ticks here sum to about 1846.68 and stop
            // there.
            for (int i = 0; i < 10000; i++) total += (float)Call(regen, "Tick", 10000f, 10f + i, 0.1f, true);
            Assert.Equal(1850f, total + 2.6f + 0.7f * 1.025f, 0);
        }

        [Fact]
        public void MaestroTroopsMatchTheFourSummonBlueprints()
        {
            // Enum.GetNames lists members in value order, so this order is tied to the enum's
            // values. The four names must be matched by four non-null entries in the static
            // Blueprints array.
            Assert.Equal(new[] { "WarDog", "GiantWarDog", "Minister", "GravityPolice" }, System.Enum.GetNames(T("MaestroTroop")));
            var blueprints = (object[])T("MaestroNativeUnits").GetField("Blueprints", All).GetValue(null);
            Assert.Equal(4, blueprints.Length);
            Assert.All(blueprints, Assert.NotNull);
        }

        [Fact]
        public void MaestroMountsTheWarDogWhenHisMinisterFalls()
        {
            int before = host.Log.ToString().Length;
            bool killed = false;
            Fight(new[] { "Maestro / Raid Boss" }, new[] { "Thor" }, 14f, t =>
            {
                // Waits for 1.5 seconds of battle time and for the Minister to exist, then strikes
                // it once.
                if (killed || t < 1.5f) return;
                Component minister = Owned("Minister");
                if (minister == null) return;
                killed = true;
                // A single 5000-point hit must end the Minister, and the log below must then show
                // the mount sequence.
                minister.GetComponent<HealthHandler>().TakeDamage(5000f, Vector3.forward);
            });
            string log = host.Log.ToString().Substring(before);
            Assert.True(killed);
            Assert.Contains("MAESTRO_PHASE StandingToMount", log);
            Assert.Contains("MAESTRO_MOUNT_JUMP", log);
            Assert.Contains("MAESTRO_PHYSICAL_MOUNT", log);
        }

        /// <summary>Boxers made strong (over 2500 health, as Loki and Maestro rate a heavy foe) on the first battle frame.</summary>
        static void Toughen(float health)
        {
            // Sets health and maxHealth together on every Blue unit found at the time of the call,
            // so it only works after the Boxers have spawned.
            foreach (Unit u in UnityEngine.Object.FindObjectsOfType<Unit>().Where(u => u.Team == Team.Blue)) u.data.health = u.data.maxHealth = health;
        }

        static Component LokiHimself()
        {
            return UnityEngine.Object.FindObjectsOfType(T("LokiController")).Cast<Component>().First(c => c.GetComponent(T("LokiSummonedUnit")) == null);
        }

        static float BlueHealth() { return UnityEngine.Object.FindObjectsOfType<Unit>().Where(u => u.Team == Team.Blue).Sum(u => Math.Max(0f, u.data.health)); }

        [Fact]
        public void LokiMeetsStrongFoesWithClonesAnEnemyCopyARepositionAndTheBeam()
        {
            var states = new HashSet<string>();
            var kinds = new HashSet<string>();
            // last at -1 means no health reading yet, so the first frame adds no beam damage.
            float beamDamage = 0f, last = -1f;
            object clock = null;
            Unit[] blue = null;
            int frame = 0;
            // The moves come by chance, so up to three fights are watched.
            for (int fight = 0; fight < 3 && !(states.IsSupersetOf(new[] { "CreateLokiClones", "MagicReposition", "CreateEnemyClone" }) && kinds.IsSupersetOf(new[] { "Illusion", "EnemyCopy" }) && beamDamage > 0f); fight++, clock = null, last = -1f)
            Fight(new[] { "Loki" }, Enumerable.Repeat("Boxer", 4).ToArray(), 12f, t =>
            {
                // The loop header resets clock to null after each fight, so this block runs again
                // on the first frame of each fight; frame is not reset.
                if (clock == null)
                {
                    blue = UnityEngine.Object.FindObjectsOfType<Unit>().Where(u => u.Team == Team.Blue).ToArray();
                    // At 3000 health the Boxers are above the 2500 mark for a heavy foe.
                    foreach (Unit u in blue) u.data.health = u.data.maxHealth = 3000f;
                    // Single needs exactly one LokiController to exist on the first frame.
                    clock = Get(UnityEngine.Object.FindObjectsOfType(T("LokiController")).Cast<Component>().Single(), "Clock");
                }
                string state = Get(clock, "State").ToString();
                states.Add(state);
                // Summon kinds are read only every tenth frame, so a summon that lasts fewer than
                // ten frames can be missed.
                if (frame++ % 10 == 0)
                    foreach (Component s in UnityEngine.Object.FindObjectsOfType(T("LokiSummonedUnit")).Cast<Component>()) kinds.Add(Get(s, "Kind").ToString());
                float now = blue.Sum(u => Math.Max(0f, u.data.health));
                // Beam damage is the drop in the Boxers' summed health between frames spent in
                // EnergyBeam. Health is floored at 0 and each drop at 0, so overkill and healing
                // do not count. For example, 12000 then 11950 adds 50.
                if (state == "EnergyBeam" && last >= 0f) beamDamage += Math.Max(0f, last - now);
                last = now;
            });
            Assert.Contains("CreateLokiClones", states);
            Assert.Contains("MagicReposition", states);
            Assert.Contains("CreateEnemyClone", states);
            Assert.Contains("Illusion", kinds);
            Assert.Contains("EnemyCopy", kinds);
            Assert.True(beamDamage > 0f);
        }

        [Fact]
        public void LokiLiftsALooseCrateByTelekinesisAndThrowsItIntoABoxer()
        {
            Rigidbody crate = null;
            bool lifted = false;
            Fight(new[] { "Loki" }, Enumerable.Repeat("Boxer", 4).ToArray(), 6f, t =>
            {
                if (crate == null)
                {
                    // Loki is the only red unit.
                    Unit loki = UnityEngine.Object.FindObjectsOfType<Unit>().Single(u => u.Team == Team.Red);
                    var box = new GameObject("Crate");
                    // The crate is placed once, on the first frame, 1.5 to Loki's right and 0.5
                    // up.
                    box.transform.position = loki.data.mainRig.position + Vector3.right * 1.5f + Vector3.up * .5f;
                    box.AddComponent<BoxCollider>().size = Vector3.one * .6f;
                    crate = box.AddComponent<Rigidbody>();
                    crate.mass = 5f;
                    // Contacts records every collision, for the check after the battle.
                    box.AddComponent<Contacts>();
                }
                // lifted stays true once a LokiThrownObject component has appeared on the crate in
                // any frame.
                lifted |= crate.GetComponent(T("LokiThrownObject")) != null;
            });
            Assert.True(lifted);
            // Passes if any recorded hit struck a Blue unit at a relative speed of 5 or more.
            Assert.Contains(crate.GetComponent<Contacts>().Hits, h => h.Item1 != null && h.Item1.Team == Team.Blue && h.Item2 >= 5f);
        }

        /// <summary>What a staged object touched: the unit (if any) and the relative speed.</summary>
        sealed class Contacts : MonoBehaviour
        {
            /// <summary>
            /// Item1 is null when the collider belongs to no unit.
            /// </summary>
            public readonly List<Tuple<Unit, float>> Hits = new List<Tuple<Unit, float>>();
            /// <summary>
            /// GetComponentInParent walks up from the hit collider to the unit that owns it.
            /// </summary>
            void OnCollisionEnter(Collision c) { Hits.Add(Tuple.Create(c.collider.GetComponentInParent<Unit>(), c.relativeVelocity.magnitude)); }
        }

        [Fact]
        public void MaestroRidesTheWarDogThenFightsOnFootAndOverloads()
        {
            var phases = new List<string>();
            float ridden = 0f, footDamage = 0f;
            // On foot his first blow that lands comes by chance (a smash lands only when a hand reaches the ground, a grab
            // slams only when the foe touches it), mostly within six seconds, so up to three fights are watched.
            for (int fight = 0; fight < 3 && footDamage == 0f; fight++)
            {
                // phases is cleared for each fight, so only the last fight's sequence is asserted;
                // ridden is never reset, so the farthest ride from any fight counts.
                phases.Clear();
                Component boss = null, dog = null;
                Unit[] blue = null;
                Vector3 mountedAt = Vector3.zero;
                float last = -1f, mountTime = -1f, footTime = -1f;
                bool ministerKilled = false, dogKilled = false, hurt = false;
                Fight(new[] { "Maestro / Raid Boss" }, Enumerable.Repeat("Boxer", 6).ToArray(), 15f, t =>
                {
                    if (boss == null)
                    {
                        boss = UnityEngine.Object.FindObjectsOfType(T("MaestroController")).Cast<Component>().Single();
                        blue = UnityEngine.Object.FindObjectsOfType<Unit>().Where(u => u.Team == Team.Blue).ToArray();
                        foreach (Unit u in blue) u.data.health = u.data.maxHealth = 3000f;
                    }
                    string phase = Get(Get(boss, "Phases"), "Phase").ToString();
                    if (phases.Count == 0 || phases[phases.Count - 1] != phase) phases.Add(phase);
                    // Half a second in, the Minister is killed once; if Owned finds none at that
                    // moment, the call throws.
                    if (!ministerKilled && t > .5f) { ministerKilled = true; Owned("Minister").GetComponent<HealthHandler>().TakeDamage(5000f, Vector3.forward); }
                    if (dog == null) dog = Owned("GiantWarDog");
                    // A destroyed dog compares false, so dogBody becomes null once the dog is
                    // gone.
                    Rigidbody dogBody = dog ? dog.GetComponent<Unit>().data.mainRig : null;
                    // The dog's position is recorded on the first frame he rides; ridden is the
                    // farthest the dog gets from that point while he rides.
                    if (phase == "WarDogRider" && mountTime < 0f) { mountTime = t; mountedAt = dogBody.position; }
                    if (phase == "WarDogRider" && dogBody) ridden = Math.Max(ridden, Vector3.Distance(dogBody.position, mountedAt));
                    // After a second and a half in the saddle the War Dog falls under him.
                    if (!dogKilled && mountTime >= 0f && t > mountTime + 1.5f) { dogKilled = true; dog.GetComponent<HealthHandler>().TakeDamage(50000f, Vector3.forward); }
                    float now = blue.Sum(u => Math.Max(0f, u.data.health));
                    // footTime marks the first PersonalCombat frame; damage is summed only on
                    // foot, in the same way as the beam damage.
                    if (phase == "PersonalCombat" && footTime < 0f) footTime = t;
                    if (phase == "PersonalCombat" && last >= 0f) footDamage += Math.Max(0f, last - now);
                    last = now;
                    // Off the throne he can be hurt: a blow that leaves him under the overload threshold.
                    if (!hurt && footTime >= 0f && t > footTime + 7f) { hurt = true; boss.GetComponent<HealthHandler>().TakeDamage(14500f, Vector3.forward); }
                });
            }
            // A phase is recorded only when it changes, so this is the exact order with no
            // repeats.
            Assert.Equal(new[] { "Personal", "StandingToMount", "Mounting", "WarDogRider", "Dismounting", "PersonalCombat", "RadiationOverload" }, phases);
            Assert.True(ridden > 3f);
            Assert.True(footDamage > 0f);
        }

        [Fact]
        public void MaestroMinisterCallsATransportWhoseGravityPoliceHoldTheBoxersAndHisFireBurnsThem()
        {
            int before = host.Log.ToString().Length;
            var seen = new HashSet<string>();
            bool toughened = false;
            int frame = 0;
            Fight(new[] { "Maestro / Raid Boss" }, Enumerable.Repeat("Boxer", 6).ToArray(), 7.5f, t =>
            {
                // On the first frame every Boxer is raised to 3000 health.
                if (!toughened) { toughened = true; foreach (Unit u in UnityEngine.Object.FindObjectsOfType<Unit>().Where(u => u.Team == Team.Blue)) u.data.health = u.data.maxHealth = 3000f; }
                // Objects are scanned on every third frame only.
                if (frame++ % 3 != 0) return;
                foreach (string type in new[] { "MaestroTransport", "MaestroBurn", "MaestroGravityField" })
                    foreach (Component c in UnityEngine.Object.FindObjectsOfType(T(type)).Cast<Component>())
                        if (type == "MaestroTransport" || c.GetComponentInParent<Unit>().Team == Team.Blue) seen.Add(type);
            });
            string log = host.Log.ToString().Substring(before);
            Assert.Contains("MaestroTransport", seen);
            Assert.Contains("kind=GravityPolice", log);
            Assert.Contains("MaestroGravityField", seen);
            Assert.Contains("MaestroBurn", seen);
        }

        [Fact]
        public void MaestroPicksCrowdSmashesThenTheClapFarLeapsAndChargesAndOnlyTheCannonInTheSaddle()
        {
            object clock = New("MaestroCombatClock");
            // (distance, crowd, strong, ranged, airborne, grounded, grab, mounted, now, reach)
            string Pick(float d, int crowd, bool grab, bool mounted, float now) { return Call(clock, "Select", d, crowd, false, false, false, true, grab, mounted, now, 2.8f)?.ToString(); }
            // Begin must accept the move, and End closes it at the same time, before the next
            // Pick.
            void Use(string move, float now) { Assert.True((bool)Call(clock, "Begin", Enum("MaestroMove", move), now, 1f, false)); Call(clock, "End", now); }
            // With a crowd of 3 at 2 metres, the smash comes first.
            Assert.Equal("GroundSmash", Pick(2f, 3, false, false, 0f));
            Use("GroundSmash", 0f);
            // A second after the smash, the same situation picks ThunderClap.
            Assert.Equal("ThunderClap", Pick(2f, 3, false, false, 1f));
            // At 14 metres with no crowd he leaps first, and after the leap he charges.
            Assert.Equal("SuperJump", Pick(14f, 0, false, false, 1f));
            Use("SuperJump", 1f);
            Assert.Equal("Charge", Pick(14f, 0, false, false, 2f));
            // With the grab flag at 2 metres, on foot he picks the grab slam; mounted he picks the
            // cannon, and after it the throw.
            Assert.Equal("GrabSlam", Pick(2f, 0, true, false, 2f));
            Assert.Equal("Cannon", Pick(2f, 0, true, true, 2f));
            Use("Cannon", 2f);
            Assert.Equal("EnemyThrow", Pick(2f, 0, true, true, 3f));
        }

        [Fact]
        public void LokiIllusionsTakeMoreFromThorThanFromABoxer()
        {
            float fromBoxer = -1f, fromThor = -1f;
            Fight(new[] { "Loki" }, new[] { "Thor", "Boxer" }, 5f, t =>
            {
                // The check runs once, on the first frame that an illusion exists.
                if (fromThor >= 0f) return;
                Component illusion = UnityEngine.Object.FindObjectsOfType(T("LokiSummonedUnit")).Cast<Component>().FirstOrDefault(c => (bool)Get(c, "IsLokiIllusion"));
                if (illusion == null) return;
                Unit self = illusion.GetComponent<Unit>();
                Unit[] blue = UnityEngine.Object.FindObjectsOfType<Unit>().Where(u => u.Team == Team.Blue).ToArray();
                // Thor is told apart from the Boxer by his ThorController part.
                Unit thor = blue.Single(u => Host.Part(u, "ThorController") != null), boxer = blue.Single(u => u != thor);
                float start = self.data.health;
                // The same 10 damage comes from each attacker in turn; fromThor takes the Boxer's
                // share out of the total drop.
                self.data.healthHandler.TakeDamage(10f, Vector3.forward, boxer);
                fromBoxer = start - self.data.health;
                self.data.healthHandler.TakeDamage(10f, Vector3.forward, thor);
                fromThor = start - fromBoxer - self.data.health;
            });
            // 10 from the Boxer and 14 from Thor, which is 1.4 times as much.
            Assert.Equal(10f, fromBoxer, 3);
            Assert.Equal(14f, fromThor, 3);
        }

        static Component Owned(string troop)
        {
            // Returns the first MaestroOwnedUnit whose Kind prints as the given troop name, or
            // null if none is active.
            return UnityEngine.Object.FindObjectsOfType(T("MaestroOwnedUnit")).Cast<Component>().FirstOrDefault(c => Get(c, "Kind").ToString() == troop);
        }

        [Fact]
        public void MaestroOnFootAmongBoxersSmashesTheGroundAndClapsThunder()
        {
            // The smash lands when a hand reaches the ground, the clap when the hands meet; each lands in only part of its
            // tries (the smash in a quarter to two fifths), so up to eight fights are watched.
            var landed = new HashSet<string>();
            // Stops as soon as both moves have landed, in any fights.
            for (int fight = 0; fight < 8 && landed.Count < 2; fight++)
            {
                Component boss = null;
                string last = null;
                float mountTime = -1f;
                bool ministerKilled = false, dogKilled = false;
                Fight(new[] { "Maestro / Raid Boss" }, Enumerable.Repeat("Boxer", 12).ToArray(), 20f, t =>
                {
                    // Found on the first frame, which is also when the Boxers are raised to 3000
                    // health.
                    if (boss == null) { boss = UnityEngine.Object.FindObjectsOfType(T("MaestroController")).Cast<Component>().Single(); Toughen(3000f); }
                    string phase = Get(Get(boss, "Phases"), "Phase").ToString();
                    // The Minister dies at 0.5 seconds and the dog 0.3 seconds after he mounts,
                    // which brings him onto his feet early.
                    if (!ministerKilled && t > .5f) { ministerKilled = true; Owned("Minister").GetComponent<HealthHandler>().TakeDamage(5000f, Vector3.forward); }
                    if (phase == "WarDogRider" && mountTime < 0f) mountTime = t;
                    if (!dogKilled && mountTime >= 0f && t > mountTime + .3f) { dogKilled = true; Owned("GiantWarDog").GetComponent<HealthHandler>().TakeDamage(50000f, Vector3.forward); }
                    // Only frames in which he fights on foot are watched.
                    if (phase != "PersonalCombat") return;
                    object combat = Get(boss, "Combat"), attacks = Get(boss, "Attacks");
                    // last keeps the latest active move, so it still names that move after Active
                    // turns false.
                    if ((bool)Get(combat, "Active")) last = Get(combat, "Move").ToString();
                    // The attack's flags stay set after it ends, until the next move begins.
                    if (last == "GroundSmash" && (bool)Get(attacks, "groundHit")) landed.Add(last);
                    if (last == "ThunderClap" && (bool)Get(attacks, "fired")) landed.Add(last);
                });
            }
            Assert.Contains("GroundSmash", landed);
            Assert.Contains("ThunderClap", landed);
        }
    }
}
