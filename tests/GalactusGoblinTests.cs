// Galactus (plug-in 001) and the Green Goblin (plug-in 002) fight as written: a battle each, then the rules they rest on.
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using Landfall.TABS;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// As with the other host tests, this collection runs one test at a time over the shared
    /// GameHost, Engine and log.
    /// </summary>
    [Collection("host")]
    public sealed class GalactusGoblinTests
    {
        const BindingFlags Any = BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        readonly Host host;
        public GalactusGoblinTests(Host host) { this.host = host; }

        /// <summary>
        /// Single throws unless exactly one loaded plugin has the type name Launcher; its
        /// ConfigFile holds the settings these tests change.
        /// </summary>
        static ConfigFile Launcher() { return UnityEngine.Object.FindObjectsOfType<BaseUnityPlugin>().Single(p => p.GetType().Name == "Launcher").Config; }
        /// <summary>
        /// Every loaded assembly is searched and the first that defines the full name wins; First
        /// throws when none does.
        /// </summary>
        static Type T(string name) { return AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name)).First(t => t != null); }
        /// <summary>
        /// A Type reads a static field and anything else reads an instance field. Unlike the Get in
        /// the Captain tests, this one reads fields only and never sees private fields of base
        /// classes.
        /// </summary>
        static object Get(object on, string field) { return (on as Type ?? on.GetType()).GetField(field, Any).GetValue(on is Type ? null : on); }
        static void Set(Type on, string field, object value) { on.GetField(field, Any).SetValue(null, value); }
        static object Call(Type on, string method, params object[] args) { return on.GetMethod(method, Any).Invoke(null, args); }
        /// <summary>
        /// Enum.Parse throws for a name the enum lacks, so every move named below must exist in it.
        /// </summary>
        static object Move(string name) { return Enum.Parse(T("MarvelPrototype.GalactusMove"), name); }

        [Fact]
        public void GalactusAtAClampedHeightBeamsAndCrushesNativeUnitsFromHisEnergyPool()
        {
            ConfigFile cfg = Launcher();
            // BepInEx's Bind returns the entry already bound under the same section and key. These
            // are therefore the launcher's own settings, and the defaults given here apply only
            // when no entry exists yet.
            ConfigEntry<bool> verbose = cfg.Bind("Diagnostics", "Verbose", false);
            ConfigEntry<float> height = cfg.Bind("Galactus", "HeightMeters", 60f);
            // Only log text written after this length belongs to this test.
            int mark = host.Log.ToString().Length;
            // The finally block puts the height and diagnostics back even when an assertion fails,
            // so later tests see the defaults.
            try
            {
                verbose.Value = true;
                height.Value = 10f;   // out of range: clamped to 25
                var units = host.Battle(8f, new[] { "Galactus / Devourer of Worlds" }, new[] { "Boxer", "Boxer", "Boxer", "Boxer", "Boxer", "Archer", "Archer", "Archer" });
                string log = host.Log.ToString().Substring(mark);
                Assert.Contains("height=25.0 m", log);
                Assert.Contains("GALACTUS awakens unit=" + units[0].GetInstanceID(), log);
                // The beam is chosen first (every enemy stands beyond reach) and paid from the pool: 60 + regen - 35.
                Assert.Matches(new Regex(@"\[diag\] GALACTUS move=CosmicBeam target=\d+ energy=2\d"), log);
                Component c = Host.Part(units[0], "GalactusController");
                Assert.True((int)Get(c, "BeamHits") > 0);
                // 25 / 1.7 is about 14.706, checked to three decimals, so S follows the clamped
                // height and not the 10 that was set.
                Assert.Equal(25f / 1.7f, (float)Get(Host.Part(units[0], "GalactusBody"), "S"), 3);
                // At least two of the eight foes must die within the 8 s.
                Assert.True(units.Skip(1).Count(u => u.dead) >= 2);
                Assert.False(units[0].dead);
            }
            finally { height.Value = 60f; verbose.Value = false; }
        }

        [Fact]
        public void GreenGoblinFliesBombsAndShootsThenLosesHisGliderToAShotAndFightsOnFoot()
        {
            int mark = host.Log.ToString().Length;
            GameHost.EnterBattleMap();
            Unit goblin = GameHost.Place("Green Goblin / Norman Osborn", Team.Red, new Vector3(0f, 0f, -6f));
            // The six foes stand 2.5 apart at x -6.25 to 6.25, z 6, twelve metres in front of him.
            var blue = new[] { "Boxer", "Boxer", "Archer", "Archer", "Archer", "Archer" }
                .Select((n, i) => GameHost.Place(n, Team.Blue, new Vector3((i - 2.5f) * 2.5f, 0f, 6f))).ToList();
            // One pumpkin bomb can kill all six, bunched, while he falls, and end the battle before he lands, so a
            // seventh foe starts far off to keep it going.
            GameHost.Place("Boxer", Team.Blue, new Vector3(40f, 0f, 6f));
            Engine.Run(0.5f);
            GameHost.StartBattle();
            Engine.Run(2.5f);
            Component c = Host.Part(goblin, "GoblinController");
            Assert.Equal("Flying", Get(c, "State").ToString());
            // Two enemy arrows strike the glider itself (its placeholder hull has no width to fly into, so the hits are
            // handed over as the arrow's own Hit call): the projectile hook passes them to the glider, which smokes, then breaks.
            GameObject glider = Engine.Roots().Single(g => g.name == "Goblin_Glider_" + goblin.GetInstanceID());
            // RaycastHit is a struct, so it is boxed first. SetValue then changes the boxed copy,
            // which each (RaycastHit) cast unboxes; on an unboxed local the write would be lost.
            object hit = new RaycastHit();
            typeof(RaycastHit).GetField("hitCollider", Any).SetValue(hit, glider.GetComponent<BoxCollider>());
            // Each call builds a new blue arrow of 700 damage and leaves it in the scene.
            Func<ProjectileHit> arrow = () => { var a = new GameObject("Arrow"); var p = a.AddComponent<ProjectileHit>(); p.teamHolder = a.AddComponent<TeamHolder>(); p.teamHolder.team = Team.Blue; p.damage = 700f; return p; };
            Component deck = glider.GetComponent(T("MarvelPrototype.GreenGoblin.GoblinGlider"));
            float before = (float)Get(deck, "HP");
            arrow().Hit((RaycastHit)hit, 1f);
            // The first hit takes exactly 700 from the glider's HP, checked to one decimal, and
            // sets it smoking.
            Assert.Equal(before - 700f, (float)Get(deck, "HP"), 1);
            Assert.True((bool)Get(deck, "smoking"));
            arrow().Hit((RaycastHit)hit, 1f);
            // The log and state are read only after 7 more seconds.
            Engine.Run(7f);
            string log = host.Log.ToString().Substring(mark);
            Assert.Contains("Green Goblin airborne: unit=" + goblin.GetInstanceID(), log);
            Assert.Contains("Goblin glider destroyed (projectile Arrow) unit=" + goblin.GetInstanceID(), log);
            Assert.Contains("Green Goblin falls from the wrecked glider", log);
            Assert.Contains("Green Goblin continues on foot", log);
            Assert.Equal("Ground", Get(c, "State").ToString());
            // On foot his native fists are back, at the ground-phase multiple of their damage.
            Assert.All(goblin.GetComponentsInChildren<CollisionWeapon>(), w => Assert.Equal(60f * 2.2f, w.damage, 2));
            Assert.True((int)Get(c, "BombsThrown") + (int)Get(c, "BladesThrown") + (int)Get(c, "GunShots") > 0);
            Assert.True(blue.Count(u => u.dead) >= 2);
            Assert.False(goblin.dead);
            // At the battle's end the Goblin's projectiles and the wreck are cleared away.
            for (float end = Time.time + 50f; GameHost.State.GameState == Landfall.TABS.GameState.GameState.BattleState && Time.time < end; ) Engine.Step(1f / 60f);
            Engine.Run(1f);
            // Only root objects are searched. A root fails the check by its glider name prefix or
            // by carrying a GoblinProjectile; GetComponent gives null when there is none.
            Assert.DoesNotContain(Engine.Roots(), g => g.name.StartsWith("Goblin_Glider_") || g.GetComponent(T("MarvelPrototype.GreenGoblin.GoblinProjectile")));
        }

        [Fact]
        public void GalactusGripCarriesItsVictimOnTheJointDriveAndLetsGo()
        {
            GameHost.EnterBattleMap();
            Unit galactus = GameHost.Place("Galactus / Devourer of Worlds", Team.Red, new Vector3(0f, 0f, -6f));
            Unit boxer = GameHost.Place("Boxer", Team.Blue, new Vector3(0f, 0f, 6f));
            Engine.Run(0.5f);
            Type world = T("MarvelPrototype.World"), grip = T("MarvelPrototype.GalactusGrip");
            // World.Get is called with each unit, and its results are the owner and the victim
            // handed to Create.
            object owner = Call(world, "Get", galactus), victim = Call(world, "Get", boxer);
            object g = Call(grip, "Create", owner, victim, boxer.data.mainRig.position);
            Assert.NotNull(boxer.GetComponent(T("MarvelPrototype.GalactusGrabbed")));
            // The grip's HoldSeconds must equal GalactusRules.HoldSeconds of HulkCombat's Mass for
            // the victim, to three decimals.
            Assert.Equal((float)Call(T("MarvelPrototype.GalactusRules"), "HoldSeconds", Call(T("MarvelPrototype.HulkCombat"), "Mass", victim)), (float)Get(g, "HoldSeconds"), 3);
            // The hand target lies 6 above the victim's rig and 2 toward -z.
            Vector3 hand = boxer.data.mainRig.position + new Vector3(0f, 6f, -2f);
            // Follow is an instance method called on the grip itself. Ten 0.02 s steps, 0.2 s in
            // all, must bring the rig within 0.1 of the hand.
            for (int i = 0; i < 10; i++) { grip.GetMethod("Follow", Any).Invoke(g, new object[] { hand, 1000f }); Engine.Step(0.02f); }
            Assert.True(Vector3.Distance(boxer.data.mainRig.position, hand) < 0.1f);
            grip.GetMethod("Release", Any).Invoke(g, new object[] { false });
            // The component and Valid are checked only after one step following Release(false).
            Engine.Step(0.02f);
            Assert.Null(boxer.GetComponent(T("MarvelPrototype.GalactusGrabbed")));
            Assert.False((bool)grip.GetProperty("Valid", Any).GetValue(g));
        }

        [Fact]
        public void GalactusChoiceFollowsItsPriorityCooldownEnergyAndNoRepeatRules()
        {
            Type rules = T("MarvelPrototype.GalactusRules"), move = T("MarvelPrototype.GalactusMove");
            ParameterExpression p = Expression.Parameter(move);
            // Choose takes a Func over GalactusMove, a type known only at run time, so both
            // predicates are compiled from expression trees. One is true for every move; the other
            // is false only for CosmicWrath.
            Delegate all = Expression.Lambda(typeof(Func<,>).MakeGenericType(move, typeof(bool)), Expression.Constant(true), p).Compile();
            Delegate noWrath = Expression.Lambda(typeof(Func<,>).MakeGenericType(move, typeof(bool)), Expression.NotEqual(p, Expression.Constant(Move("CosmicWrath"))), p).Compile();
            // choose fixes the other arguments at 10, false, false, 100, true and false. It varies
            // the near distance, both crowd counts, energy, the ready predicate, the last move and
            // hp01.
            Func<float, int, int, float, Delegate, string, float, string> choose = (near, crowdNear, crowdFar, energy, ready, last, hp01) =>
                Call(rules, "Choose", near, 10f, crowdNear, crowdFar, false, false, energy, 100f, true, false, ready, Move(last), hp01).ToString();
            Assert.Equal("CosmicWrath", choose(5f, 1, 0, 60f, all, "None", 0.5f));
            Assert.Equal("Stomp", choose(5f, 1, 0, 60f, noWrath, "None", 0.5f));
            Assert.Equal("Stomp", choose(5f, 1, 0, 60f, all, "Stomp", 0.9f));              // the stomp may repeat
            // Four foes near at 9 m turn the choice to Sweep.
            Assert.Equal("Sweep", choose(9f, 4, 0, 60f, all, "None", 0.9f));
            Assert.Equal("CosmicFist", choose(9f, 4, 0, 60f, all, "Sweep", 0.9f));        // the sweep may not
            // 35 energy picks the beam and 34 does not, so the beam needs at least 35, the cost
            // the battle test's energy check subtracts.
            Assert.Equal("CosmicBeam", choose(20f, 0, 1, 35f, all, "None", 0.9f));
            Assert.Equal("None", choose(20f, 0, 1, 34f, all, "None", 0.9f));              // too little energy for the beam
            Assert.Equal("None", choose(20f, 0, 0, 100f, all, "None", 0.9f));             // nobody in beam range
        }

        [Fact]
        public void GalactusAbsorbGrabAndSettingClampRules()
        {
            Type rules = T("MarvelPrototype.GalactusRules");
            Func<float, float, float, bool> absorb = (hp, max, cost) => (bool)Call(rules, "CanAbsorb", hp, max, cost, false, true, false);
            // 400 passes and 401 fails, so with 1000 max the limit is 400, not the quarter's 250.
            Assert.True(absorb(400f, 1000f, 500f));      // a quarter of 1000 is floored at 400
            Assert.False(absorb(401f, 1000f, 500f));
            Assert.True(absorb(1600f, 8000f, 500f));     // a quarter of 8000 is capped at 1600
            Assert.False(absorb(100f, 1000f, 3001f));    // too expensive
            Assert.False(absorb(float.NaN, 1000f, 500f));
            // A huge mass gets the shortest hold, 0.6 s, while NaN gets 4.5 s instead of spreading
            // into the result.
            Assert.Equal(0.6f, (float)Call(rules, "HoldSeconds", 1e9f), 3);
            Assert.Equal(4.5f, (float)Call(rules, "HoldSeconds", float.NaN), 3);
            // 1.6 of 60 is under 3 % of his height, while 14 of 60 is about 23 %.
            Assert.True((bool)Call(rules, "CanGrab", 100f, 1.6f, 60f, true));
            Assert.False((bool)Call(rules, "CanGrab", 100f, 14f, 60f, true));     // 22 % of his height or taller
            // 6 lies halfway between 2 and 10 and gives 0.5.
            Assert.Equal(0.5f, (float)Call(rules, "Falloff", 6f, 2f, 10f), 3);
            Assert.Equal(0f, (float)Call(rules, "Falloff", 12f, 10f, 10f), 3);   // a degenerate ring, no division by zero
            // The config's own clamp: NaN takes the lower bound, out-of-range values the nearest bound.
            Type config = T("MarvelPrototype.GalactusConfig");
            Assert.Equal(25f, (float)Call(config, "Clamp", float.NaN, 25f, 90f));
            Assert.Equal(90f, (float)Call(config, "Clamp", 120f, 25f, 90f));
        }

        [Fact]
        public void GoblinLobReachesItsAimAndBlastsFallOffToTheEdge()
        {
            Type rules = T("MarvelPrototype.GreenGoblin.GoblinRules");
            Vector3 from = new Vector3(0f, 5f, 0f), to = new Vector3(8f, 0f, 3f);
            // The straight distance is √98, about 9.9. The landing point is recomputed from the
            // launch velocity under a gravity of -9.81 over the returned time.
            float time = (float)Call(rules, "LobTime", Vector3.Distance(from, to), true);
            Vector3 v = (Vector3)Call(rules, "Launch", from, to, time, -9.81f);
            Vector3 landed = from + v * time + 0.5f * new Vector3(0f, -9.81f, 0f) * time * time;
            Assert.True(Vector3.Distance(landed, to) < 0.01f);
            Assert.Equal(0.9f, (float)Call(rules, "LobTime", 10f, true), 3);
            Assert.Equal(1.4f, (float)Call(rules, "LobTime", 1000f, false), 3);
            // 1.6 is half of 3.2 and gives 0.7, while at the full 3.2 the blast gives nothing.
            Assert.Equal(0.7f, (float)Call(rules, "Falloff", 1.6f, 3.2f), 3);
            Assert.Equal(0f, (float)Call(rules, "Falloff", 3.2f, 3.2f), 3);
            // A zero flight time must still give a finite vertical speed, not an infinite or NaN
            // one.
            Assert.True(float.IsFinite(((Vector3)Call(rules, "Launch", from, to, 0f, -9.81f)).y));
        }

        [Fact]
        public void GalactusSweepsTheCrowdBeforeHimWithHisHandAlongTheGround()
        {
            GameHost.EnterBattleMap();
            Unit galactus = GameHost.Place("Galactus / Devourer of Worlds", Team.Red, new Vector3(0f, 0f, -6f));
            // Five foes stand 2.5 apart at x -5 to 5, z 6, in front of him at z -6.
            var crowd = Enumerable.Range(0, 5).Select(i => GameHost.Place("Boxer", Team.Blue, new Vector3((i - 2) * 2.5f, 0f, 6f))).ToArray();
            Engine.Run(0.5f);
            GameHost.StartBattle();
            Component c = Host.Part(galactus, "GalactusController");
            Func<string> move = () => Get(c, "Move").ToString();
            // Up to 4 s are allowed for the sweep to start, and then up to 5 s for it to end; hits
            // are counted from its start.
            for (float end = Time.time + 4f; Time.time < end && move() != "Sweep"; ) Engine.Step(1f / 60f);
            Assert.Equal("Sweep", move());
            int hits = (int)Get(c, "Hits");
            for (float end = Time.time + 5f; Time.time < end && move() == "Sweep"; ) Engine.Step(1f / 60f);
            // Over both waits exactly one sweep and no stomp must have happened, with at least
            // four new hits and four deaths.
            Assert.Equal(1, (int)Get(c, "Sweeps"));
            Assert.Equal(0, (int)Get(c, "Stomps"));
            Assert.True((int)Get(c, "Hits") - hits >= 4);
            Assert.True(crowd.Count(u => u.dead) >= 4);
        }

        [Fact]
        public void GalactusGrabsAHeavyFoeLiftsItToHisChestAndThrowsIt()
        {
            GameHost.EnterBattleMap();
            Unit galactus = GameHost.Place("Galactus / Devourer of Worlds", Team.Red, new Vector3(0f, 0f, -6f));
            Unit foe = GameHost.Place("Boxer", Team.Blue, new Vector3(0f, 0f, 7f));
            foreach (Rigidbody b in foe.GetComponentsInChildren<Rigidbody>()) b.mass *= 80f;   // a heavy foe is held only briefly
            Engine.Run(0.5f);
            GameHost.StartBattle();
            Component c = Host.Part(galactus, "GalactusController");
            Type held = T("MarvelPrototype.GalactusGrabbed");
            bool gripped = false;
            float top = 0f;
            // Step sits in the loop's increment, so the first check comes before any step. The
            // loop ends on the first throw or after 10 s.
            for (float end = Time.time + 10f; Time.time < end && (int)Get(c, "Throws") == 0; Engine.Step(1f / 60f))
            {
                gripped |= foe.GetComponent(held);
                top = Mathf.Max(top, foe.data.mainRig.position.y);
            }
            Assert.Equal(1, (int)Get(c, "Grabs"));
            Assert.True(gripped);
            // S × 1.7 is his height, as the 25 / 1.7 check shows, so at a height of 60 the foe
            // must rise above 30.
            Assert.True(top > 0.5f * (float)Get(Host.Part(galactus, "GalactusBody"), "S") * 1.7f);   // up past half his height
            Assert.Equal(1, (int)Get(c, "Throws"));
            // One more step passes before the grabbed part is checked gone and the foe dead.
            Engine.Step(1f / 60f);
            Assert.Null(foe.GetComponent(held));
            Assert.True(foe.dead);   // the throw's blow
        }
    }
}
