// Plug-in 001's Tony Stark / Iron Man and Spider-Man with the Iron Spider: the jobs in a battle,
// then the rules they rest on (Stark's form clock, the Iron Spider's phase clock, the contact gate of the nano-shield).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Landfall.TABS;
using MarvelPrototype;
using UnityEngine;
using Xunit;

namespace Tests
{
    [Collection("host")]
    public sealed class IronSpiderTests
    {
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        static readonly Assembly Marvel = typeof(IronPhaseClock).Assembly;
        readonly Host host;
        public IronSpiderTests(Host host) { this.host = host; }

        [Fact]
        public void TonyDeploysTheNanotechSuitAndFightsWithItsWeapons()
        {
            int mark = host.Log.ToString().Length;
            var units = host.Battle(12f, new[] { "Tony Stark / Iron Man" }, new[] { "Boxer", "Boxer", "Archer" });
            string log = host.Log.ToString().Substring(mark);
            Component iron = Host.Part(units[0], "IronManController");
            Assert.NotNull(iron);
            Assert.Contains("Tony nanotech deployment: 1.8s", log);
            Assert.Contains("Stark form deployed: Nanotech", log);
            Assert.Equal("Nanotech", Get(Get(iron, "Clock"), "Form").ToString());
            Assert.Equal(3800f, units[0].data.maxHealth);
            Assert.All(units.Skip(1), u => Assert.True(u.dead));
        }

        [Fact]
        public void SpiderManWebsEnemiesAndDodgesArrowsWithSpiderSense()
        {
            List<Unit> units = null;
            string log = "";
            // His moves are drawn from a stream seeded by his unit's id, and now and then the three outlast the 20 s, so up to
            // three fights are watched.
            for (int fight = 0; fight < 3 && (units == null || !units.Skip(1).All(u => u.dead)); fight++)
            {
                int mark = host.Log.ToString().Length;
                units = host.Battle(20f, new[] { "Spider-Man" }, new[] { "Boxer", "Boxer", "Archer" });
                log = host.Log.ToString().Substring(mark);
            }
            foreach (string part in new[] { "SpiderBrain", "SpiderNewAbilities", "SpiderWebMovement", "WebMotionCoordinator", "SpiderSuit", "IronSpiderController" })
                Assert.NotNull(Host.Part(units[0], part));
            Assert.Contains("Iron Spider ready: max HP=1400", log);
            Assert.Equal(1400f, units[0].data.maxHealth);
            Assert.Contains(units.Skip(1), u => Host.Part(u, "WebStatus") != null || Host.Part(u, "WebCocoon") != null);
            Assert.All(units.Skip(1), u => Assert.True(u.dead));
        }

        [Fact]
        public void HalfHealthMakesTheIronSpiderAndAFatalHitStartsTheFinalRampage()
        {
            int mark = host.Log.ToString().Length;
            var units = Example.Program.Place(new[] { "Spider-Man" }, new[] { "Boxer", "Boxer", "Boxer", "Boxer", "Archer" });
            Unit spider = units[0];
            Run(0.5f);
            spider.data.healthHandler.TakeDamage(800f, Vector3.forward, units[1]);
            Run(1.6f);
            Assert.Equal(IronPhase.IronSpiderCombat, Get(Host.Part(spider, "IronSpiderController"), "Phase"));
            Assert.Equal(4, spider.GetComponentsInChildren<Component>(true).Count(c => c.GetType().Name == "IronClawContact"));
            spider.data.healthHandler.TakeDamage(5000f, Vector3.forward, units[1]);
            Assert.False(spider.dead);
            Assert.Equal(1f, spider.data.health);
            Assert.Equal(IronPhase.FinalRampage, Get(Host.Part(spider, "IronSpiderController"), "Phase"));
            Run(16f);
            string log = host.Log.ToString().Substring(mark);
            Assert.Contains("Iron Spider: transformation started", log);
            Assert.Contains("Iron Spider: armored combat", log);
            Assert.Contains("Iron Spider: fatal damage prevented, Final Rampage starts", log);
            Assert.Contains("Iron Spider: final power off, native death released", log);
            Assert.True(spider.dead);
        }

        [Fact]
        public void ACorpseCocoonStaysReadyToBeThrown()
        {
            // The Boxers stand 60 m off, so that Spider-Man has no one in his reach to throw the cocoon at meanwhile.
            var units = Example.Program.Place(new[] { "Spider-Man" }, new[] { "Boxer", "Boxer", "Boxer", "Boxer", "Boxer", "Boxer" }, 60f);
            Unit victim = units[1];
            object victimRef = Marvel.GetType("MarvelPrototype.World").GetMethod("Get", Any, null, new[] { typeof(Component) }, null).Invoke(null, new object[] { victim });
            Marvel.GetType("MarvelPrototype.WebCocoon").GetMethod("WatchDeath", Any).Invoke(null, new[] { victimRef });
            victim.data.healthHandler.TakeDamage(1000f, Vector3.forward, units[0]);
            Run(2f);
            Component cocoon = Host.Part(victim, "SpiderWebCocoon");
            Assert.NotNull(cocoon);
            Assert.True((bool)Get(cocoon, "Ready"));
        }

        [Fact]
        public void StarkClockDeploysTheSuitFromTonyAndTheHulkbusterOnlyOnceFromTheSuit()
        {
            object clock = Activator.CreateInstance(Marvel.GetType("MarvelPrototype.StarkClock"), true);
            Func<string, object[], bool> call = (name, args) => (bool)clock.GetType().GetMethod(name, Any).Invoke(clock, args);
            Assert.False(call("Deploy", new object[] { 0f, true }));
            Assert.True(call("Deploy", new object[] { 0f, false }));
            Assert.Equal("NanoDeployment", Get(clock, "Form").ToString());
            Assert.False(call("DeployTick", new object[] { 1f }));
            Assert.True(call("DeployTick", new object[] { 1.8f }));
            Assert.Equal("Nanotech", Get(clock, "Form").ToString());
            Assert.False(call("Deploy", new object[] { 2f, false }));
            Assert.True(call("Deploy", new object[] { 2f, true }));
            Assert.True(call("DeployTick", new object[] { 10f }));
            Assert.Equal("Hulkbuster", Get(clock, "Form").ToString());
            Assert.False(call("Deploy", new object[] { 11f, true }));
        }

        [Fact]
        public void IronPhaseClockTransformsAtHalfHealthOnceAndTheRampageEndsAfterFifteenSeconds()
        {
            var clock = new IronPhaseClock();
            Assert.False(clock.Observe(1f, 501f, 1000f));
            Assert.True(clock.Observe(2f, 500f, 1000f));
            Assert.Equal(IronPhase.IronSpiderTransform, clock.Phase);
            Assert.False(clock.Observe(3f, 400f, 1000f));
            Assert.True(clock.Observe(3.5f, 400f, 1000f));
            Assert.Equal(IronPhase.IronSpiderCombat, clock.Phase);
            Assert.True(clock.Observe(4f, 0f, 1000f));
            Assert.Equal(IronPhase.FinalRampage, clock.Phase);
            Assert.True(clock.Fatal(18.9f));
            Assert.False(clock.Expired(18.9f));
            Assert.True(clock.Expired(19f));
            Assert.False(clock.Fatal(19f));
        }

        [Fact]
        public void ContactGateLetsTheCallbackRunOnNullAndOtherwiseGivesTheResult()
        {
            MethodInfo target = typeof(Contactee).GetMethod(nameof(Contactee.OnTriggerEnter));
            bool? answer = null;
            var seen = new List<object>();
            MethodInfo gate = ContactResultBridge.Create(target, (instance, method, args) => { seen.Add(args[0]); return answer; });
            new HarmonyLib.Harmony("tests.contactgate").Patch(target, prefix: new HarmonyLib.HarmonyMethod(gate));
            var contactee = new Contactee();
            Assert.True(contactee.OnTriggerEnter("wall"));
            Assert.Equal(1, contactee.Calls);
            answer = false;
            Assert.False(contactee.OnTriggerEnter("shield"));
            Assert.Equal(1, contactee.Calls);
            Assert.Equal(new object[] { "wall", "shield" }, seen);
        }

        public sealed class Contactee
        {
            public int Calls;
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            public bool OnTriggerEnter(string other) { Calls++; return other != null; }
        }

        static void Run(float seconds)
        {
            float end = Time.time + seconds;
            while (Time.time < end) Engine.Step(1f / 60f);
        }

        static object Get(object on, string name)
        {
            for (Type t = on.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, Any);
                if (f != null) return f.GetValue(on);
                PropertyInfo p = t.GetProperty(name, Any);
                if (p != null) return p.GetValue(on);
            }
            throw new MissingMemberException(on.GetType().Name, name);
        }

        // An enemy Hulk makes Tony call his own Hulkbuster, and the Buster's punch lands its 1450 on the Hulk.
        [Fact]
        public void AnEnemyHulkMakesTonyCallHisHulkbusterWhosePunchLands()
        {
            bool punch = false, buster = false;
            var moves = new List<string>();
            // The Buster's choices come from the fight, so up to three are watched.
            for (int fight = 0; fight < 3 && !punch; fight++)
            {
                GameHost.EnterBattleMap();
                Unit tony = GameHost.Place("Tony Stark / Iron Man", Team.Red, new Vector3(0f, 0f, -6f));
                Unit banner = GameHost.Place("Bruce Banner / Hulk", Team.Blue, new Vector3(0f, 0f, 6f));
                Engine.Run(0.5f);
                GameHost.StartBattle();
                Engine.Step(1f / 60f);
                banner.data.healthHandler.TakeDamage(1000f, Vector3.forward, tony);       // the first fatal hit turns Banner into the Hulk
                Component iron = Host.Part(tony, "IronManController");
                object weapons = Get(iron, "Weapons");
                for (int i = 0; i < 60 * 16 && !punch; i++)
                {
                    float before = banner.data.health;
                    Engine.Step(1f / 60f);
                    object action = Get(Get(iron, "Clock"), "Action");
                    if (action != null && moves.LastOrDefault() != action.ToString()) moves.Add(action.ToString());
                    punch = Math.Abs(before - banner.data.health - 1450f) < 1f && Get(weapons, "move").ToString() == "BusterPunch";
                }
                buster |= Get(Get(iron, "Clock"), "Form").ToString() == "Hulkbuster";
                foreach (Unit u in new[] { banner, tony }) u.data.healthHandler.TakeDamage(100000f, Vector3.zero, null);
                Run(1f);
            }
            Assert.True(buster);
            Assert.True(punch, string.Join(",", moves));
        }

        // Tony against a boxer with three archers behind it, all made to last: an arrow on course while he is between moves
        // raises the nano-shield, which eats an arrow flying at its face or cuts the boxer's punch; either is paid from its budget of 800.
        [Fact]
        public void TonysNanoShieldEatsAnArrowOrCutsAHit()
        {
            float spent = 0f;
            // The shield comes only when an arrow is on its way as a move ends, so up to three fights are watched. The archers,
            // who loose a volley every 2 s, join as the suit forms (in 1.8 s), a little later each fight, so their first volley
            // is on its way as Tony picks his first move (from the start it would land just after).
            for (int fight = 0; fight < 3 && spent == 0f; fight++)
            {
                GameHost.EnterBattleMap();
                Unit tony = GameHost.Place("Tony Stark / Iron Man", Team.Red, new Vector3(0f, 0f, -6f));
                Unit boxer = GameHost.Place("Boxer", Team.Blue, new Vector3(0f, 0f, -3f));
                Engine.Run(0.5f);
                GameHost.StartBattle();
                Engine.Run(1.4f + fight * .1f);
                Unit[] blue = new[] { boxer }.Concat(new[] { -2f, 0f, 2f }.Select(x => GameHost.Place("Archer", Team.Blue, new Vector3(x, 0f, 12f)))).ToArray();
                foreach (Unit b in blue) b.data.health = b.data.maxHealth = 20000f;
                object shield = Get(Host.Part(tony, "IronManController"), "Shield");
                for (int i = 0; i < 60 * 20 && spent == 0f; i++)
                {
                    Engine.Step(1f / 60f);
                    if ((bool)Get(shield, "Active")) spent = 800f - (float)Get(shield, "budget");
                }
                foreach (Unit u in blue.Concat(new[] { tony })) u.data.healthHandler.TakeDamage(100000f, Vector3.zero, null);
                Run(1f);
            }
            // An eaten arrow costs its damage, 60; a cut punch 78% of its 60.
            Assert.InRange(spent, 46.7f, 800f);
        }

        // The Hulkbuster's smash into a crowd grounds: a hand falling onto the floor inside the smash's window bursts there
        // and ends the smash before its full 1.45 s.
        [Fact]
        public void TheHulkbustersSmashIntoACrowdGroundsAndEndsThere()
        {
            float grounded = -1f;
            bool ended = false;
            // The Buster's choices come from the fight, and whether a smash's hand reaches the floor from the crowd it stands in,
            // so up to twelve are watched, of 24 s; each starts a quarter second after the one before, since fights from the
            // same start replay alike. Once the Buster is called the Hulk is taken out, as its blows throw the Buster off its
            // feet: the smash goes into the crowd alone.
            for (int fight = 0; fight < 12 && grounded < 0f; fight++)
            {
                GameHost.EnterBattleMap();
                Unit tony = GameHost.Place("Tony Stark / Iron Man", Team.Red, new Vector3(0f, 0f, -6f));
                Unit banner = GameHost.Place("Bruce Banner / Hulk", Team.Blue, new Vector3(0f, 0f, 6f));
                Unit[] boxers = Enumerable.Range(0, 5).Select(i => GameHost.Place("Boxer", Team.Blue, new Vector3((i - 2) * 1.2f, 0f, 2f))).ToArray();
                foreach (Unit b in boxers) b.data.health = b.data.maxHealth = 20000f;   // the crowd outlasts the suit's fight
                Engine.Run(0.5f + fight * 0.25f);
                GameHost.StartBattle();
                Engine.Step(1f / 60f);
                banner.data.healthHandler.TakeDamage(1000f, Vector3.forward, tony);      // an enemy Hulk brings the Buster
                Component iron = Host.Part(tony, "IronManController");
                object weapons = Get(iron, "Weapons"), clock = Get(iron, "Clock");
                for (int i = 0; i < 60 * 24 && grounded < 0f; i++)
                {
                    Engine.Step(1f / 60f);
                    if (!banner.dead && (bool)Get(clock, "OwnBusterUsed")) banner.data.healthHandler.TakeDamage(100000f, Vector3.zero, null);
                    if (Get(weapons, "move").ToString() != "BusterSmash" || !(bool)Get(weapons, "groundHit")) continue;
                    grounded = Time.time - (float)Get(weapons, "start");
                    Engine.Step(1f / 30f);   // a floor struck in the physics step ends the smash at the next one
                    ended = !(bool)Get(weapons, "running") || Get(weapons, "move").ToString() != "BusterSmash";
                }
                foreach (Unit u in boxers.Concat(new[] { banner, tony })) u.data.healthHandler.TakeDamage(100000f, Vector3.zero, null);
                Run(1f);
            }
            Assert.InRange(grounded, 0.4f, 1.4f);
            Assert.True(ended);
        }
    }
}
