// Hawkeye and Thor: each placed against native units through the loaded host, then the rules their
// moves rest on (arrow aim, arrow choice and cooldowns, the grapple retreat, the smoke sight hook, Thor's action choice and weapon clock).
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
    public sealed class HawkeyeThorTests
    {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        static readonly Assembly Plugin = Assembly.Load("MarvelPrototype");
        readonly Host host;
        public HawkeyeThorTests(Host host) { this.host = host; }

        [Fact]
        public void HawkeyeShootsPhysicalArrowsWithSoundAndKillsThreeBoxers()
        {
            var seen = new HashSet<string>();
            bool bowSound = false;
            var units = Example.Program.Battle(new[] { "Hawkeye / Clint Barton" }, new[] { "Boxer", "Boxer", "Boxer" }, 10f, () =>
            {
                foreach (GameObject g in Engine.Roots())
                {
                    seen.Add(g.name);
                    var source = g.name == "Marvel_Hawkeye_Sound_Bow" ? g.GetComponent<AudioSource>() : null;
                    if (source && source.clip && source.clip.length > 0.2f) bowSound = true;
                }
            });
            Unit hawkeye = units[0];
            Assert.False(hawkeye.dead);
            Assert.NotNull(Host.Part(hawkeye, "HawkeyeArrowSystem"));
            Assert.NotNull(Host.Part(hawkeye, "HawkeyeMeleeSystem"));
            // The controller zeroes the native fists, so the kills are the arrows'.
            Assert.All(hawkeye.GetComponentsInChildren<CollisionWeapon>(true), c => Assert.Equal(0f, c.damage));
            Assert.All(units.Skip(1), u => Assert.True(u.dead));
            Assert.Contains("Marvel_Hawkeye_Arrow", seen);
            Assert.Contains("Marvel_Hawkeye_Impact", seen);
            Assert.True(bowSound);
            Assert.Contains("Hawkeye ready:", host.Log.ToString());
        }

        [Fact]
        public void ThorThrowsBothWeaponsThatComeBackAndLightningKillsSixBoxers()
        {
            var states = new Dictionary<string, List<string>>();
            bool arc = false;
            List<Unit> units = null;
            // A throw counts as flying once it has been out 40 ms, and a point-blank throw lands sooner, so the boxers start
            // farther off than the host's line (Thor throws from 4 m); should a fight still end that way, up to three are watched.
            Func<bool> seen = () => states.Count == 2 && states.Values.All(s => s.Contains("FLYING")) &&
                states["Marvel_Thor_Mjolnir"].Skip(states["Marvel_Thor_Mjolnir"].IndexOf("RETURNING") + 1).Contains("HELD");
            foreach (float far in new[] { 12f, 10f, 14f })
            {
                if (units != null && seen()) break;
                states.Clear(); arc = false;
                GameHost.EnterBattleMap();
                units = new List<Unit> { GameHost.Place("Thor", Team.Red, new Vector3(0f, 0f, -6f)) };
                for (int i = 0; i < 6; i++) units.Add(GameHost.Place("Boxer", Team.Blue, new Vector3((i - 2.5f) * 2.5f, 0f, far)));
                Engine.Run(0.5f);
                GameHost.StartBattle();
                for (float end = Time.time + 10f; Time.time < end && GameHost.State.GameState == Landfall.TABS.GameState.GameState.BattleState;)
                {
                    Engine.Step(1f / 60f);
                    foreach (GameObject g in Engine.Roots())
                    {
                        if (g.name == "Marvel_Thor_FiniteForkedLightning") arc = true;
                        foreach (Component weapon in g.GetComponentsInChildren<Component>(true).Where(c => c.GetType().Name == "ThorWeaponBody"))
                        {
                            string name = weapon.gameObject.name;
                            if (!states.ContainsKey(name)) states[name] = new List<string>();
                            string state = Field(Field(weapon, "Clock"), "State").ToString();
                            if (states[name].LastOrDefault() != state) states[name].Add(state);
                        }
                    }
                }
                Engine.Run(1f);
            }
            Unit thor = units[0];
            Assert.False(thor.dead);
            Assert.NotNull(Host.Part(thor, "ThorController"));
            Assert.All(units.Skip(1), u => Assert.True(u.dead));
            Assert.True(arc);
            foreach (string name in new[] { "Marvel_Thor_Mjolnir", "Marvel_Thor_Stormbreaker" })
            {
                Assert.True(states.ContainsKey(name), name);
                Assert.Contains("FLYING", states[name]);
            }
            // The battle may end with the last throw in the air, but the first comes back to his hand.
            List<string> hammer = states["Marvel_Thor_Mjolnir"];
            Assert.Contains("RETURNING", hammer);
            Assert.Contains("HELD", hammer.Skip(hammer.IndexOf("RETURNING") + 1));
            Assert.Contains("Thor ready:", host.Log.ToString());
        }

        // The grapple retreat as the controller starts it: an anchor on the ground away from the threat, a grapple arrow
        // into it, then the pull there.
        [Fact]
        public void GrappleArrowAnchorsInTheGroundAwayFromTheThreatAndPullsHawkeyeThere()
        {
            GameHost.EnterBattleMap();
            Unit hawkeye = GameHost.Place("Hawkeye / Clint Barton", Team.Red, new Vector3(0f, 0f, -2f));
            Unit boxer = GameHost.Place("Boxer", Team.Blue, new Vector3(0f, 0f, 2f));
            Engine.Run(0.5f);
            GameHost.StartBattle();
            Engine.Step(1f / 60f);
            Component controller = Host.Part(hawkeye, "HawkeyeController");
            object self = Field(controller, "Self");
            object threat = Type("World").GetMethod("Get", Any, null, new[] { typeof(Component) }, null).Invoke(null, new object[] { boxer });
            var find = new[] { self, threat, null };
            Assert.True((bool)Type("HawkeyeGrapple").GetMethod("Find", Any).Invoke(null, find));
            var anchor = (RaycastHit)find[2];
            Vector3 start = hawkeye.data.mainRig.position;
            Assert.Equal("Ground", anchor.collider.name);
            Assert.True(Vector3.Distance(anchor.point, boxer.data.mainRig.position) > Vector3.Distance(start, boxer.data.mainRig.position) + 0.5f);
            Call(Field(controller, "Clock"), "Retreat", Time.time);
            Component grapple = controller.gameObject.AddComponent(Type("HawkeyeGrapple"));
            controller.GetType().GetField("grapple", Any).SetValue(controller, grapple);
            Assert.Equal(true, Call(grapple, "Begin", controller, anchor));
            bool attached = false;
            for (int i = 0; i < 60 && grapple; i++) { Engine.Step(1f / 60f); if (grapple && (bool)Field(grapple, "attached")) attached = true; }
            Assert.True(attached);
            Vector3 flat = hawkeye.data.mainRig.position - anchor.point;
            flat.y = 0f;
            Vector3 before = start - anchor.point;
            before.y = 0f;
            Assert.True(flat.magnitude < before.magnitude - 1f, flat.magnitude + " vs " + before.magnitude);
            boxer.data.healthHandler.TakeDamage(100000f, Vector3.zero, null, DamageType.Default);
            Engine.Run(1f);
        }

        // A smoke cloud on the line from a native unit to its target makes the sight hook blind its AI.
        [Fact]
        public void SmokeBetweenABoxerAndHawkeyeBlindsTheBoxersAttackOrder()
        {
            GameHost.EnterBattleMap();
            Unit hawkeye = GameHost.Place("Hawkeye / Clint Barton", Team.Red, new Vector3(0f, 0f, -6f));
            Unit boxer = GameHost.Place("Boxer", Team.Blue, new Vector3(0f, 0f, 6f));
            Engine.Run(0.5f);
            GameHost.StartBattle();
            Engine.Step(1f / 60f);
            var api = boxer.api;
            var order = new Landfall.TABS.AI.TargetData();
            Vector3 at = hawkeye.data.mainRig.position;
            api.SetAttackTarget(at, boxer.data.mainRig, boxer.data, true, true, order);
            Assert.True(api.CanSeeTarget);
            Type smoke = Type("HawkeyeSmoke");
            object owner = Type("World").GetMethod("Get", Any, null, new[] { typeof(Component) }, null).Invoke(null, new object[] { hawkeye });
            smoke.GetMethod("Spawn", Any).Invoke(null, new[] { owner, (object)new Vector3(0f, 0f, 0f) });
            api.SetAttackTarget(at, boxer.data.mainRig, boxer.data, true, true, order);
            Assert.False(api.CanSeeTarget);
            Assert.False(api.StartAttack);
            // A cloud off to the side leaves the line clear.
            foreach (GameObject g in Engine.Roots().Where(g => g.name == "Marvel_Hawkeye_SmokeCloud")) g.transform.position = new Vector3(12f, 0.45f, 0f);
            api.SetAttackTarget(at, boxer.data.mainRig, boxer.data, true, true, order);
            Assert.True(api.CanSeeTarget);
            hawkeye.data.healthHandler.TakeDamage(100000f, Vector3.zero, null, DamageType.Default);
            Engine.Run(2f);
        }

        // The ballistic solver gives a launch velocity of the asked speed whose arc under gravity passes the aim point.
        [Fact]
        public void ArrowAimReachesAMovingTargetUnderGravityAndRefusesAnOutOfRangeSpeed()
        {
            Type point = Type("RigPoint"), ballistics = Type("HawkeyeBallistics");
            Func<float, float, float, object> P = (x, y, z) => Activator.CreateInstance(point, Any, null, new object[] { x, y, z }, null);
            MethodInfo aim = ballistics.GetMethod("Aim", Any);
            var args = new[] { P(0, 1.3f, 0), P(0, 1.3f, 30), P(2, 0, 0), P(0, -9.81f, 0), (object)64f, null, null };
            Assert.True((bool)aim.Invoke(null, args));
            float[] v = Xyz(args[5]);
            float t = (float)args[6];
            Assert.InRange(Math.Sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2]), 63.9, 64.1);
            // Where the arrow is at time t, and where the target (moving at 2 m/s along x) is then.
            Assert.InRange(v[0] * t, 2 * t - 0.05f, 2 * t + 0.05f);
            Assert.InRange(1.3f + v[1] * t - 0.5f * 9.81f * t * t, 1.25f, 1.35f);
            Assert.InRange(v[2] * t, 29.95f, 30.05f);
            args[4] = 200f;
            Assert.False((bool)aim.Invoke(null, args));
        }

        // Arrow choice: a crowd draws the cluster, shots at range under fire from archers draw smoke; a kind that fired
        // waits its own cooldown, and every kind waits the shared shot interval.
        [Fact]
        public void ArrowChoiceFollowsTheSituationAndCooldownsBlockARepeat()
        {
            Type kinds = Type("HawkeyeArrowKind");
            object clock = Activator.CreateInstance(Type("HawkeyeCombatClock"), true);
            object crowd = Situation("HawkeyeSituation", ("Distance", 20f), ("EnemyHealth", 100f), ("OwnHealth", 780f), ("Crowd", 4));
            Assert.Equal("Cluster", Call(clock, "Select", crowd, 10f).ToString());
            object underFire = Situation("HawkeyeSituation", ("Distance", 20f), ("EnemyHealth", 100f), ("OwnHealth", 780f), ("UnderFire", true), ("RangedEnemies", 2));
            Assert.Equal("Smoke", Call(clock, "Select", underFire, 10f).ToString());
            Call(clock, "Fired", Enum.Parse(kinds, "Smoke"), 10f);
            // Smoke is no attack: a retreat still owes a shot.
            Assert.Equal("Normal", Call(clock, "Select", underFire, 10.5f).ToString());
            Assert.Equal("Normal", Call(clock, "Select", underFire, 12f).ToString());
            Assert.Equal(false, Call(clock, "Available", Enum.Parse(kinds, "Smoke"), 20.9f));
            Assert.Equal("Smoke", Call(clock, "Select", underFire, 21f).ToString());
            object strongAcid = Situation("HawkeyeSituation", ("Distance", 20f), ("EnemyHealth", 2300f), ("OwnHealth", 780f));
            Assert.Equal("Acid", Call(clock, "Select", strongAcid, 21f).ToString());
        }

        // Thor's choice: a strong enemy first gets God of Thunder, then the Stormbreaker heavy; a crowd at range gets the
        // chain; a lone close enemy the hammer, or his fist and foot when he holds no weapon.
        [Fact]
        public void ThorChoosesGodOfThunderThenTheHeavyAgainstAStrongEnemy()
        {
            object clock = Activator.CreateInstance(Type("ThorClock"), true);
            object strong = Situation("ThorSituation", ("Distance", 8f), ("EnemyHP", 16000f), ("Hammer", true), ("Axe", true), ("Grounded", true), ("Clear", true), ("Strong", true), ("Crowd", 1));
            object god = Call(clock, "Select", strong, 1f);
            Assert.Equal("GodOfThunder", god.ToString());
            Assert.Equal(true, Call(clock, "Begin", god, 1f, false));
            Assert.Equal(true, Call(clock, "ChargeGod", 1.5f));
            Call(clock, "Finish", 1.8f);
            Assert.Equal(true, Call(clock, "God", 2f));
            Assert.Equal("StormbreakerHeavy", Call(clock, "Select", strong, 2f).ToString());
            object crowd = Situation("ThorSituation", ("Distance", 10f), ("EnemyHP", 100f), ("Hammer", true), ("Axe", true), ("Grounded", true), ("Clear", true), ("Crowd", 3));
            Assert.Equal("ChainLightning", Call(clock, "Select", crowd, 2f).ToString());
            object close = Situation("ThorSituation", ("Distance", 1f), ("EnemyHP", 100f), ("Hammer", true), ("Grounded", true), ("Clear", true), ("Crowd", 1));
            Assert.Equal("MjolnirStrike", Call(clock, "Select", close, 2f).ToString());
            // Without a weapon in hand (Mjolnir lent to Captain, both thrown) a close enemy gets his fist, every third turn his foot.
            object bare = Situation("ThorSituation", ("Distance", 1f), ("EnemyHP", 100f), ("Grounded", true), ("Clear", true), ("Crowd", 1));
            Assert.Equal("Punch", Call(clock, "Select", bare, 2f).ToString());
            Assert.Equal("Kick", Call(clock, "Select", bare, 2f).ToString());
        }

        // The weapon clock: a thrown weapon flies, comes home when its deadline passes and only its owner catches it; a
        // lent one goes home when the lease runs out.
        [Fact]
        public void ThrownWeaponReturnsToItsOwnerAndALentOneGoesHomeWhenTheLeaseEnds()
        {
            Type type = Type("ThorWeaponClock");
            object clock = Activator.CreateInstance(type, Any, null, new object[] { 7 }, null);
            Assert.Equal(true, Call(clock, "Throw", 1f));
            Call(clock, "Tick", 1.1f);
            Assert.Equal("FLYING", Field(clock, "State").ToString());
            Assert.Equal(false, Call(clock, "Catch", 7, 1.2f));
            Assert.Equal(true, Call(clock, "Tick", 2.3f));
            Assert.Equal("RETURNING", Field(clock, "State").ToString());
            Assert.Equal(false, Call(clock, "Catch", 9, 2.4f));
            Assert.Equal(true, Call(clock, "Catch", 7, 2.4f));
            Assert.Equal("HELD", Field(clock, "State").ToString());
            Assert.Equal(true, Call(clock, "Transfer", 9, 3f));
            Assert.Equal(true, Call(clock, "Catch", 9, 3.5f));
            Assert.Equal("TEMPORARILY_TRANSFERRED", Field(clock, "State").ToString());
            Assert.Equal(9, Field(clock, "Owner"));
            Assert.Equal(true, Call(clock, "Tick", 16.5f));
            Assert.Equal("RETURNING", Field(clock, "State").ToString());
            Assert.Equal(7, Field(clock, "Owner"));
        }

        static Type Type(string name) { return Plugin.GetTypes().Single(t => t.Name == name); }
        static object Field(object on, string name) { return on.GetType().GetField(name, Any).GetValue(on); }
        static object Call(object on, string name, params object[] args) { return on.GetType().GetMethod(name, Any).Invoke(on, args); }
        static float[] Xyz(object p) { return new[] { (float)Field(p, "X"), (float)Field(p, "Y"), (float)Field(p, "Z") }; }
        static object Situation(string type, params (string name, object value)[] fields)
        {
            object s = Activator.CreateInstance(Type(type));
            foreach (var f in fields) s.GetType().GetField(f.name, Any).SetValue(s, f.value);
            return s;
        }

        // Boxers around Thor make him slam a held weapon into the ground (LightningAoE): the weapon's touch on the floor
        // fires the lightning burst, which strikes the boxers around him in the same step. They stand 3.5 m off: closer, the
        // descending weapon fells them all before its head reaches the floor.
        [Fact]
        public void ThorSlamsAHeldWeaponIntoTheGroundAndTheBurstHitsTheBoxersAroundHim()
        {
            GameHost.EnterBattleMap();
            Unit thor = GameHost.Place("Thor", Team.Red, Vector3.zero);
            var boxers = Enumerable.Range(0, 4).Select(i => GameHost.Place("Boxer", Team.Blue, Quaternion.Euler(0f, i * 90f, 0f) * Vector3.forward * 3.5f)).ToList();
            Engine.Run(0.5f);
            GameHost.StartBattle();
            Component controller = Host.Part(thor, "ThorController");
            bool slam = false, burst = false;
            for (int i = 0; i < 240 && !burst; i++)
            {
                float[] before = boxers.Select(b => b.data.health).ToArray();
                bool slamming = slam;
                Engine.Step(1f / 60f);
                object action = Field(Field(controller, "Clock"), "Action");
                // Only the weapon's touch on the ground sets fired during the slam (the boxers dying ends the action).
                slam = action != null && action.ToString() == "LightningAoE";
                if (!(slam || slamming && action == null) || !(bool)Field(controller, "fired")) continue;
                burst = true;
                Assert.True(Enumerable.Range(0, 4).Count(k => boxers[k].data.health < before[k]) >= 2);
            }
            Assert.True(burst);
            foreach (Unit u in boxers.Concat(new[] { thor })) u.data.healthHandler.TakeDamage(100000f, Vector3.zero, null, DamageType.Default);
            Engine.Run(1f);
        }

        // Against a strong enemy (another Thor, 9200 HP) he first charges God of Thunder, then throws the Stormbreaker heavy.
        [Fact]
        public void ThorChargesGodOfThunderThenThrowsTheHeavyStormbreakerAtAStrongFoe()
        {
            var units = Example.Program.Place(new[] { "Thor" }, new[] { "Thor" });
            Component red = Host.Part(units[0], "ThorController");
            var seen = new HashSet<string>();
            for (int i = 0; i < 60 * 8 && !seen.Contains("StormbreakerHeavy"); i++)
            {
                Engine.Step(1f / 60f);
                object action = Field(Field(red, "Clock"), "Action");
                if (action != null) seen.Add(action.ToString());
            }
            Assert.Contains("GodOfThunder", seen);
            Assert.Contains("StormbreakerHeavy", seen);
            Assert.True((float)Field(Field(red, "Clock"), "GodUntil") > Time.time);
            foreach (Unit u in units) u.data.healthHandler.TakeDamage(100000f, Vector3.zero, null, DamageType.Default);
            Engine.Run(1f);
        }

        // Thor and Captain 4 m apart: the registry starts their shield clash, the hammer lands on the shield, and Captain's
        // rig recovers from the impact (ThorRigRecovery, at least 1.05 s) before it hands him back to his own fighting.
        [Fact]
        public void ThorsHammerLandsOnCaptainsShieldAndCaptainRecoversThenFightsOn()
        {
            GameHost.EnterBattleMap();
            Unit thor = GameHost.Place("Thor", Team.Red, new Vector3(0f, 0f, -2f));
            Unit cap = GameHost.Place("Captain America", Team.Blue, new Vector3(0f, 0f, 2f));
            Engine.Run(0.5f);
            GameHost.StartBattle();
            Component captain = Host.Part(cap, "CaptainController");
            float landed = -1f, recovered = -1f;
            for (int i = 0; i < 300 && recovered < 0f; i++)
            {
                Engine.Step(1f / 60f);
                bool on = Host.Part(cap, "ThorRigRecovery");
                if (on && landed < 0f) landed = Time.time;
                if (!on && landed >= 0f) recovered = Time.time;
            }
            Assert.True(landed >= 0f, "the clash never landed");
            Assert.InRange(recovered - landed, 1f, 3f);
            Assert.False((bool)Field(captain, "Interacting"));
            var states = new HashSet<string>();
            for (int i = 0; i < 60; i++) { Engine.Step(1f / 60f); states.Add(Field(Field(captain, "Clock"), "State").ToString()); }
            Assert.Contains(states, s => s != "Idle" && s != "SpecialInteraction");
            foreach (Unit u in new[] { thor, cap }) u.data.healthHandler.TakeDamage(100000f, Vector3.zero, null, DamageType.Default);
            Engine.Run(1f);
        }
    }
}
