// Captain America and Black Widow fighting native units, and the rules their moves rest on.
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
    /// <summary>
    /// Tests in the xUnit "host" collection run one at a time. These tests need that, because they
    /// all drive the static GameHost and Engine and read the host's shared log.
    /// </summary>
    [Collection("host")]
    public sealed class CaptainWidowTests
    {
        /// <summary>
        /// Unit names are passed whole to host.Battle and Fight, and the second keeps its slash and
        /// both halves.
        /// </summary>
        const string Captain = "Captain America", Widow = "Black Widow / Natasha Romanoff";
        readonly Host host;
        public CaptainWidowTests(Host host) { this.host = host; }

        [Fact]
        public void CaptainReflectsArrowsAndShootsHisWayThroughNativeUnits()
        {
            // Foes are read as units.Skip(1), so the returned list must hold the red unit first
            // and the blue ones after it, in the order given.
            var units = host.Battle(8f, new[] { Captain }, new[] { "Archer", "Archer", "Archer", "Boxer" });
            Component cap = Host.Part(units[0], "CaptainController");
            // Get climbs the base types, so it also finds a private field or property declared on
            // a parent class of the controller or of its shield.
            object shield = Get(cap, "Shield");
            Assert.False(units[0].dead);
            Assert.All(units.Skip(1), u => Assert.True(u.dead));
            // The cast to the non-generic ICollection fails at run time unless reflectedUntil is
            // such a collection, a Dictionary for example; a plain IEnumerable would not do.
            Assert.NotEmpty((ICollection)Get(shield, "reflectedUntil"));                   // a native arrow was sent back
            // Ready must be a float, because the unboxing cast throws for any other type, even a
            // double.
            Assert.True((float)Get(Get(cap, "burst"), "Ready") > 0f);                      // the pistol fired
        }

        [Fact]
        public void WidowShootsStrikesAndShocksSeveralEnemies()
        {
            var units = host.Battle(14f, new[] { Widow }, new[] { "Boxer", "Boxer", "Archer" });
            // Each key of the clock's ready table is taken as a move she has used. ToString turns
            // an enum key into its name, so the moves compare as text.
            var used = ((IDictionary)Get(Get(Host.Part(units[0], "BlackWidowCombatAI"), "Clock"), "ready")).Keys.Cast<object>().Select(k => k.ToString()).ToList();
            Assert.Contains("Pistols", used);
            // Three different keys are required, and the failure message lists every key that was
            // seen.
            Assert.True(used.Count >= 3, string.Join(",", used));
            // A foe counts when it is dead or has lost any health, and at least two of the three
            // must count.
            Assert.True(units.Skip(1).Count(u => u.dead || u.data.health < u.data.maxHealth) >= 2);
            // Host.Part returns a Component and && uses Unity's bool conversion, so a missing or
            // destroyed part counts as false. One foe must carry both parts on the same frame.
            Assert.Contains(units.Skip(1), u => Host.Part(u, "WebStatus") && Host.Part(u, "SpiderAbilityControl"));   // struck and shock-held
        }

        [Fact]
        public void WidowSmokeAgainstACrowdBlindsTheNativeAI()
        {
            // Both flags only ever turn true over the frames. Blindness is looked for only on
            // frames where a smoke object exists, and one living foe that cannot see its target on
            // such a frame is enough.
            bool cloud = false, blind = false;
            Fight(4f, new[] { Widow }, Enumerable.Repeat("Boxer", 8).ToArray(), 1f, 100f, all =>
            {
                // The smoke is found by its type name, as every plugin type in these tests is
                // reached by name. FindObjectsOfType scans the whole scene on each watched frame.
                bool now = UnityEngine.Object.FindObjectsOfType<MonoBehaviour>().Any(m => m.GetType().Name == "WidowSmoke");
                cloud |= now;
                // The u && check uses Unity's bool conversion to skip destroyed foes before their
                // data is read.
                if (now) blind |= all.Skip(1).Any(u => u && !u.data.Dead && !u.api.CanSeeTarget);
            });
            Assert.True(cloud);
            Assert.True(blind);
        }

        [Fact]
        public void ThrownShieldRicochetsFromFoeToFoeAndComesBack()
        {
            // most keeps the largest hit count seen in the ledger. back needs a frame where the
            // ledger still lists hits while the shield's State reads ON_ARM.
            int most = 0; bool back = false;
            Fight(5f, new[] { Captain }, new[] { "Boxer", "Boxer", "Boxer" }, 1f, 400f, all =>
            {
                object shield = Get(Host.Part(all[0], "CaptainController"), "Shield");
                int hits = ((IEnumerable)Get(Get(shield, "ledger"), "Hits")).Cast<object>().Count();
                most = Math.Max(most, hits);
                back |= hits > 0 && Get(shield, "State").ToString() == "ON_ARM";
            }, null, 14f);
            Assert.True(most >= 2, "most foes struck by one throw: " + most);
            Assert.True(back);
        }

        [Fact]
        public void CaptainTakesCoverBehindAWallAndShootsFromThePeek()
        {
            // cover keeps the rig position from the first PistolCombat frame, with Vector3.zero
            // standing for not yet set.
            var states = new HashSet<string>(); bool shot = false; Vector3 cover = Vector3.zero;
            var units = Fight(4f, new[] { Captain }, new[] { "Archer", "Archer", "Archer" }, 1f, 300f, all =>
            {
                Component cap = Host.Part(all[0], "CaptainController");
                string state = Get(Get(cap, "Clock"), "State").ToString();
                states.Add(state);
                if (state == "PistolCombat" && cover == Vector3.zero) cover = all[0].data.mainRig.position;
                shot |= UnityEngine.Object.FindObjectsOfType<MonoBehaviour>().Any(m => m.GetType().Name == "CaptainBullet");
            }, () => { Wall(new Vector3(3f, 1f, -6.5f), new Vector3(0.4f, 2f, 3f)); Wall(new Vector3(1.65f, 1f, -4.6f), new Vector3(0.5f, 2f, 0.4f)); });
            Assert.Contains("TakingCover", states);
            Assert.Contains("PistolCombat", states);
            Assert.InRange(cover.x, 1.3f, 2.6f);                                              // reached the spot the archers cannot see
            Assert.True(shot);
        }

        [Fact]
        public void CaptainDodgesAHeavyFoeAndStunsWhatHisShieldLeavesStanding()
        {
            // The loop below has no braces, so its body is the single Fight call, with foes at
            // size 1.8 and 1500 health. states and stun collect over all fights, so the dodge, the
            // bash and the stun may each come from a different fight.
            var states = new HashSet<string>(); bool stun = false;
            // The dodge comes by chance, so up to three fights are watched.
            for (int fight = 0; fight < 3 && !(states.Contains("Dodging") && states.Contains("ShieldBash") && stun); fight++)
            Fight(6f, new[] { Captain }, new[] { "Boxer", "Boxer" }, 1.8f, 1500f, all =>
            {
                states.Add(Get(Get(Host.Part(all[0], "CaptainController"), "Clock"), "State").ToString());
                // A stun shows as a CaptainStun part on any foe, and Unity's bool conversion of
                // the returned Component makes a missing part false.
                stun |= all.Skip(1).Any(u => Host.Part(u, "CaptainStun"));
            });
            Assert.Contains("Dodging", states);
            Assert.Contains("ShieldBash", states);
            Assert.True(stun);
        }

        [Fact]
        public void ShieldThrowLedgerCountsEachFoeOnceUpToItsLimitAndTime()
        {
            // Make passes true for nonPublic, so the ledger may have a non-public parameterless
            // constructor.
            object ledger = Make("ShieldThrowLedger");
            // Hit 7 passes and Hit 7 again fails. Continue at 11, one second after the start,
            // keeps the throw going. Then Hit 8 passes and Hit 9 fails: with one foe near, two
            // distinct foes are the limit.
            Call(ledger, "Start", 10f, 1);                                                    // one foe near still allows two hits
            Assert.True((bool)Call(ledger, "Hit", 7));
            Assert.False((bool)Call(ledger, "Hit", 7));                                       // the same foe twice
            Assert.True((bool)Call(ledger, "Continue", 11f));
            Assert.True((bool)Call(ledger, "Hit", 8));
            Assert.False((bool)Call(ledger, "Hit", 9));                                       // limit reached
            // Start clears the count, because five new hits pass even though the earlier throw had
            // already reached its two.
            Call(ledger, "Start", 20f, 9);                                                    // nine foes are capped at five
            for (int id = 0; id < 5; id++) Assert.True((bool)Call(ledger, "Hit", id));
            Assert.False((bool)Call(ledger, "Hit", 5));
            Call(ledger, "Start", 30f, 3);
            // 33.5 is 3.5 s after the start at 30, so Continue returns false.
            Assert.False((bool)Call(ledger, "Continue", 33.5f));                              // past the 3.4 s flight
        }

        [Fact]
        public void CaptainPistolFiresInBurstsOfThree()
        {
            object burst = Make("CaptainBurstClock");
            // Each Fire below is read as a shot only when it returns true.
            Call(burst, "Reset", 0f);
            // At 0.1 s after Reset it is too soon for the first shot, and at 0.12 s it is late
            // enough.
            Assert.False((bool)Call(burst, "Fire", 0.1f));
            Assert.True((bool)Call(burst, "Fire", 0.12f));
            // 0.2 is 0.08 s after the shot at 0.12 and fails, while 0.31 is 0.19 s after it and
            // passes. The gap inside a burst therefore lies between those two values.
            Assert.False((bool)Call(burst, "Fire", 0.2f));
            Assert.True((bool)Call(burst, "Fire", 0.31f));
            Assert.True((bool)Call(burst, "Fire", 0.5f));
            Assert.False((bool)Call(burst, "Fire", 1.2f));                                    // 0.8 s after the third
            // 1.31 is 0.81 s after the third shot at 0.5, so the pause after a burst has ended by
            // then.
            Assert.True((bool)Call(burst, "Fire", 1.31f));
        }

        [Fact]
        public void WidowGrapplesAwayFromAHeavyFoeOnALineThatHoldsTheGround()
        {
            // The foes are spawned at size 1.8 with 600 health. attached turns true on the first
            // frame the line reports it, stays true, and that ends the loop of fights.
            bool attached = false;
            // The line comes by chance, so up to three fights are watched.
            for (int fight = 0; fight < 3 && !attached; fight++)
            Fight(7f, new[] { Widow }, new[] { "Boxer", "Boxer", "Boxer" }, 1.8f, 600f, all =>
            {
                // all[0] goes through Unity's bool conversion, so a destroyed unit gives null
                // here. line && then short-circuits before the cast of attached.
                Component line = all[0] ? Host.Part(all[0], "WidowGrapplingLine") : null;
                attached |= line && (bool)Get(line, "attached");
            });
            Assert.True(attached);
        }

        [Fact]
        public void WidowChoosesHerMoveFromTheSituation()
        {
            // Set writes fields only, never properties, so each name here must be a field of
            // WidowSituation.
            Assert.Equal("Smoke", Select(s => { Set(s, "Crowd", 4); Set(s, "Distance", 5f); }, false));
            // Adding Clear, one ranged foe and a required attack turns the crowd case from Smoke
            // into Pistols.
            Assert.Equal("Pistols", Select(s => { Set(s, "Crowd", 4); Set(s, "Distance", 5f); Set(s, "Clear", true); Set(s, "Ranged", 1); }, true));
            Assert.Equal("Grapple", Select(s => { Set(s, "Distance", 3f); Set(s, "HeightRatio", 1.8f); Set(s, "Grounded", true); }, false));
            Assert.Equal("Takedown", Select(s => { Set(s, "Distance", 2f); Set(s, "CanGrapple", true); Set(s, "Staggered", true); }, true));
            // When the clock picks nothing, Select passes the null on instead of calling ToString.
            Assert.Null(Select(s => { Set(s, "Distance", 5f); Set(s, "Clear", false); }, true));   // out of reach, no line: nothing melee
        }

        [Fact]
        public void WidowThrowsOnlyALightFreeLivingFoe()
        {
            Type rules = Type.GetType("MarvelPrototype.WidowRules, MarvelPrototype");
            // CanThrow is a static non-public method of WidowRules, and the arguments go in the
            // order m, h, held, alive, prot.
            Func<float, float, bool, bool, bool, bool> can = (m, h, held, alive, prot) => (bool)rules.GetMethod("CanThrow", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { m, h, held, alive, prot });
            // The cases bound the limits. m passes at 2.15 and fails at 2.2, h passes at 1.32 and
            // fails at 1.4, a held foe fails, and NaN for m fails.
            Assert.True(can(2.15f, 1.32f, false, true, false));
            Assert.False(can(2.2f, 1f, false, true, false));
            Assert.False(can(1f, 1.4f, false, true, false));
            Assert.False(can(1f, 1f, true, true, false));
            Assert.False(can(float.NaN, 1f, false, true, false));
        }

        // ---- helpers ----

        static object Get(object o, string name)
        {
            // The loop checks the runtime type and then each base type, a field before a property
            // at each level, and takes the first match. Static members are read too, and the
            // instance is ignored for them.
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null) return f.GetValue(o);
                PropertyInfo p = t.GetProperty(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (p != null) return p.GetValue(o);
            }
            // Only a name found on no level gets here; the exception names the runtime type and
            // the member.
            throw new MissingMemberException(o.GetType().Name, name);
        }

        /// <summary>
        /// Passing true lets Activator use a non-public parameterless constructor. A type name that
        /// does not resolve hands null to CreateInstance, which then throws.
        /// </summary>
        static object Make(string type) { return Activator.CreateInstance(Type.GetType("MarvelPrototype." + type + ", MarvelPrototype"), true); }

        static object Call(object o, string method, params object[] args)
        {
            // GetMethod matches by name alone, so the type must have just one method of that name.
            // Static methods are not searched.
            return o.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(o, args);
        }

        /// <summary>
        /// Only instance fields are found, so a static field or a property of that name is not.
        /// </summary>
        static void Set(object o, string name, object value) { o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(o, value); }

        // The widow's clock picks a move at time 10 from a situation; an attack came 0.5 s before unless one is required.
        static string Select(Action<object> situation, bool required)
        {
            object clock = Make("WidowCombatClock");
            Set(clock, "LastAttack", 9.5f);
            Set(clock, "AttackRequired", required);
            // If WidowSituation is a struct, Activator returns it boxed and Set changes that box.
            // The box is the object handed to Select, so the settings still reach the clock.
            object s = Activator.CreateInstance(Type.GetType("MarvelPrototype.WidowSituation, MarvelPrototype"));
            situation(s);
            object picked = Call(clock, "Select", s, 10f);
            return picked == null ? null : picked.ToString();
        }

        /// <summary>
        /// The wall is a bare GameObject with only a BoxCollider, left in the scene for the fight.
        /// </summary>
        static void Wall(Vector3 center, Vector3 size) { var box = new GameObject("Wall").AddComponent<BoxCollider>(); box.transform.position = center; box.size = size; }

        // A battle as the host runs it, with blue spawned at a size and health, watched every frame.
        static List<Unit> Fight(float seconds, string[] red, string[] blue, float size, float health, Action<List<Unit>> watch, Action scenery = null, float far = 6f)
        {
            GameHost.EnterBattleMap();
            // Scenery is added after EnterBattleMap and before any unit is placed.
            scenery?.Invoke();
            var units = new List<Unit>();
            // Red units stand 2.5 apart along x, centred on x 0 at z -6, so a single red unit
            // stands at (0, 0, -6).
            for (int i = 0; i < red.Length; i++) units.Add(GameHost.Place(red[i], Team.Red, new Vector3((i - (red.Length - 1) * 0.5f) * 2.5f, 0f, -6f)));
            for (int i = 0; i < blue.Length; i++)
            {
                // Blue spacing is also scaled by size. Eight foes at size 1 stand at x -8.75 to
                // 8.75, and three at size 1.8 at x -4.5, 0 and 4.5. All stand at z far and face
                // -z, toward red.
                GameHost.Find(blue[i]).Spawn(new Vector3((i - (blue.Length - 1) * 0.5f) * 2.5f * size, 0f, far), Quaternion.LookRotation(Vector3.back), Team.Blue, out Unit u, size);
                // Both health values are overwritten, so each foe starts full at the given health,
                // whatever its native value.
                u.data.health = u.data.maxHealth = health;
                units.Add(u);
            }
            // Half a second passes before StartBattle. The loop then steps 1/60 s at a time and
            // calls watch after each step, until the given seconds have passed or the game leaves
            // BattleState.
            Engine.Run(0.5f);
            GameHost.StartBattle();
            float end = Time.time + seconds;
            while (Time.time < end && GameHost.State.GameState == Landfall.TABS.GameState.GameState.BattleState) { Engine.Step(1f / 60f); watch(units); }
            // One more second runs with no watch, and then the list is returned red first.
            Engine.Run(1f);
            return units;
        }

        [Fact]
        public void CaptainChargesAndStrikesToughFoesWithHisTunedFists()
        {
            // drops collects each rounded health loss of a foe between two watched frames. last
            // persists across fights but is keyed by Unit, and each fight spawns new units, so no
            // drop spans two fights. The loop stops early once every wanted state and drop has
            // been seen.
            var states = new HashSet<string>(); var drops = new List<float>(); var last = new Dictionary<Unit, float>();
            // The Boxers start 28 m off, so they are inside the charge's 3-12 m when his first thrown shield is back on his arm, after
            // the charge is ready (3 s in); the rest comes by chance, so up to four fights are watched.
            for (int fight = 0; fight < 4 && !(states.Contains("ShieldCharge") && states.Contains("MeleeCombat") && drops.Contains(150f) && drops.Contains(65f) && drops.Any(d => d == 45f || d == 70f || d == 85f)); fight++)
            Fight(20f, new[] { Captain }, new[] { "Boxer", "Boxer" }, 1f, 2000f, all =>
            {
                states.Add(Get(Get(Host.Part(all[0], "CaptainController"), "Clock"), "State").ToString());
                foreach (Unit u in all.Skip(1))
                {
                    // Two blows landing within one 1/60 s step add into a single drop, which then
                    // matches none of the expected values.
                    if (last.TryGetValue(u, out float was) && was > u.data.health) drops.Add((float)Math.Round(was - u.data.health));
                    last[u] = u.data.health;
                }
            }, null, 22f);
            // The failure message lists the states and drops seen, to show what was missing.
            Assert.True(states.Contains("ShieldCharge") && states.Contains("MeleeCombat"), string.Join(",", states) + " / " + string.Join(",", drops));
            Assert.Contains(150f, drops);                                                     // the charge's shield hit
            Assert.Contains(65f, drops);                                                      // a native fist at the tuned damage
            Assert.Contains(drops, d => d == 45f || d == 70f || d == 85f);                   // a strike of his own melee
        }

        [Fact]
        public void WidowGripsALightFoeBitesAndSlamsItToTheFloor()
        {
            // The loop of fights stops early once a grip, a release and a 48 drop have all been
            // seen.
            bool gripped = false, released = false; var drops = new List<float>(); var last = new Dictionary<Unit, float>();
            // The grip comes by chance, so up to three fights are watched.
            for (int fight = 0; fight < 3 && !(gripped && released && drops.Contains(48f)); fight++)
            Fight(5f, new[] { Widow }, new[] { "Boxer", "Boxer" }, 1f, 600f, all =>
            {
                // Every WidowTakedown in the scene is read by name, so gripped and released may
                // come from different takedowns.
                foreach (MonoBehaviour m in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>().Where(m => m.GetType().Name == "WidowTakedown"))
                {
                    gripped |= (bool)Get(m, "gripped");
                    released |= (bool)Get(m, "released");
                }
                foreach (Unit u in all.Skip(1))
                {
                    if (last.TryGetValue(u, out float was) && was > u.data.health) drops.Add((float)Math.Round(was - u.data.health));
                    last[u] = u.data.health;
                }
            });
            Assert.True(gripped);
            Assert.True(released);
            Assert.Contains(48f, drops);                                                      // the bite-grapple's slam on the floor
        }

        [Fact]
        public void WidowLeapsAtAChargingFoeGripsItsHeadBetweenHerFeetAndSlamsIt()
        {
            // The shoulder takedown leaps at a light foe that runs in faster than 3; a Boxer placed 8 from her, a little quicker than its
            // pace, charges at 3.1 to 4.2. The leap comes by chance, so up to four fights are watched.
            bool leapt = false, gripped = false; var drops = new List<float>(); var last = new Dictionary<Unit, float>();
            // Only the 78 drop ends the fights early; leapt and gripped keep whatever earlier
            // fights set.
            for (int fight = 0; fight < 4 && !drops.Contains(78f); fight++)
            Fight(8f, new[] { Widow }, new[] { "Boxer" }, 1f, 1500f, all =>
            {
                // fight is read inside the lambda, so each fight uses its own speed from the four
                // values. The speed is rewritten on every frame, which overrides any other change.
                foreach (Unit u in all.Skip(1)) u.data.movementSpeed = new[] { 1.5f, 1.2f, 1.6f, 1.25f }[fight];
                // Only a takedown whose move reads Takedown counts as the leap.
                foreach (MonoBehaviour m in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>().Where(m => m.GetType().Name == "WidowTakedown" && Get(m, "move").ToString() == "Takedown"))
                {
                    leapt = true;
                    gripped |= (bool)Get(m, "gripped");                                       // her right foot came within 0.45 of the head
                }
                foreach (Unit u in all.Skip(1))
                {
                    if (last.TryGetValue(u, out float was) && was > u.data.health) drops.Add((float)Math.Round(was - u.data.health));
                    last[u] = u.data.health;
                }
            }, null, 2f);
            Assert.True(leapt);
            Assert.True(gripped);
            Assert.Contains(78f, drops);                                                      // the slam on the floor, the foe carried on her
        }
    }
}
