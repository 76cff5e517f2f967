// Plug-in 002's fighters against native units: Doctor Octopus, Rhino, Scorpion and Mysterio, and the rules they rest on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using Landfall.TABS;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Every test here belongs to the xUnit collection "host", so none of them runs in parallel
    /// with another test in that collection, and each receives the Host instance through its
    /// constructor. The plug-in's counters are static fields that live as long as its assembly, so
    /// each test reads them first and asserts only on how much they rise.
    /// </summary>
    [Collection("host")]
    public sealed class VillainFightTests
    {
        /// <summary>
        /// These are the full unit names handed to placement. Rhino and Scorpion also appear on the
        /// blue side when two plug-in fighters meet.
        /// </summary>
        const string Ock = "Doctor Octopus / Otto Octavius", Rhino = "Rhino / Aleksei Sytsevich", Scorpion = "Scorpion / Mac Gargan", Mysterio = "Mysterio / Quentin Beck";
        /// <summary>
        /// The plug-in's assembly is loaded once by name. Every Type lookup below resolves inside
        /// it, under the MarvelPrototype.GreenGoblin namespace.
        /// </summary>
        static readonly Assembly Goblin = Assembly.Load("MarvelPrototype.GreenGoblin");
        /// <summary>
        /// Supplies the Battle runs, the Log text and the ConfigDir folder used for settings files.
        /// </summary>
        readonly Host host;
        public VillainFightTests(Host host) { this.host = host; }

        [Fact]
        public void DoctorOctopusWalksOnTentaclesAndTakesAWeaponOffTheDead()
        {
            // These baselines come before any fight, so the asserts below count everything the
            // watched fights add.
            int steps = Counter("OckController", "Steps"), picked = Counter("OckController", "WeaponsPicked");
            // An arm takes a weapon only where one of the dead lies in its reach while the fight goes on, so up to three fights are watched.
            List<Unit> units = null;
            // The loop ends as soon as WeaponsPicked rises, so it runs one to three fights, and
            // units keeps only the last fight's list.
            for (int fight = 0; fight < 3 && Counter("OckController", "WeaponsPicked") == picked; fight++)
                units = host.Battle(15f, new[] { Ock }, new[] { "Boxer", "Boxer", "Boxer", "Archer", "Archer" });
            // units[0] is taken to be Octavius, the only red unit.
            Assert.NotNull(Host.Part(units[0], "OckController"));
            // Arm roots end in "_" plus this unit's instance id, so arms left over from earlier
            // fights are not counted. Exactly four must belong to him.
            Assert.Equal(4, Engine.Roots().Count(g => g.name.StartsWith("Ock_Arm_") && g.name.EndsWith("_" + units[0].GetInstanceID())));
            // Skip(1) leaves the five native units, and all of them must be dead.
            Assert.All(units.Skip(1), u => Assert.True(u.dead));
            Assert.True(Counter("OckController", "Steps") > steps);
            Assert.True(Counter("OckController", "WeaponsPicked") > picked);
        }

        [Fact]
        public void RhinoChargesThroughTheEnemyLine()
        {
            // Both baselines come before the fight, so each assert below measures only this
            // 12-second fight.
            int charges = Counter("RhinoController", "Charges"), hits = Counter("RhinoController", "ChargeHits");
            var units = Battle(12f, 12f, new[] { Rhino }, new[] { "Boxer", "Boxer" });
            Assert.NotNull(Host.Part(units[0], "RhinoController"));
            // Exactly one charge must happen, not just at least one.
            Assert.Equal(1, Counter("RhinoController", "Charges") - charges);
            // At least two charge hits allows the one charge to strike both Boxers.
            Assert.True(Counter("RhinoController", "ChargeHits") - hits >= 2);
            Assert.All(units.Skip(1), u => Assert.True(u.dead));
        }

        [Fact]
        public void RhinoLeapsAtTheGoblinCatchesHimOffHisGliderAndSlamsHimDown()
        {
            // start marks the log's length now, so Substring(start) below reads only the lines
            // these fights add.
            int grabs = Counter("RhinoController", "AirGrabs"), slams = Counter("RhinoController", "LeapSlams"), start = host.Log.ToString().Length;
            // His leaps come when the Goblin flies low enough, so up to three fights are watched.
            for (int fight = 0; fight < 3 && Counter("RhinoController", "LeapSlams") == slams; fight++)
                host.Battle(40f, new[] { Rhino }, new[] { "Boxer", "Boxer", "Green Goblin / Norman Osborn" });
            // Both the catch in the air and the slam must have happened at least once across the
            // fights.
            Assert.True(Counter("RhinoController", "AirGrabs") > grabs);
            Assert.True(Counter("RhinoController", "LeapSlams") > slams);
            // The glider's destruction must be logged with Rhino as its cause.
            Assert.Contains("Goblin glider destroyed (caught by Rhino)", host.Log.ToString().Substring(start));
        }

        [Fact]
        public void ScorpionLeapsAndStingsWhereSheLands()
        {
            // Only LeapHits is tracked. The lines stand 4 m out, so she starts 8 m from the
            // Boxers.
            int hits = Counter("ScorpionController", "LeapHits");
            // Beyond her tail's reach the leap is one choice among several, so up to three fights are watched.
            for (int fight = 0; fight < 3 && Counter("ScorpionController", "LeapHits") == hits; fight++)
                Battle(10f, 4f, new[] { Scorpion }, new[] { "Boxer", "Boxer" });
            // At least one landing sting must have hit across the watched fights.
            Assert.True(Counter("ScorpionController", "LeapHits") > hits);
        }

        [Fact]
        public void RhinoStompsAndBashesTheCrowdAroundHim()
        {
            // Three baselines are taken, one for each kind of blow that must happen in a single
            // 30-second fight against six Boxers.
            int stomps = Counter("RhinoController", "Stomps"), bashes = Counter("RhinoController", "Bashes"), hits = Counter("RhinoController", "MeleeHits");
            // All six Boxers come at him together, giving the crowd that stomps and bashes need.
            host.Battle(30f, new[] { Rhino }, Enumerable.Repeat("Boxer", 6).ToArray());
            Assert.True(Counter("RhinoController", "Stomps") > stomps);
            Assert.True(Counter("RhinoController", "Bashes") > bashes);
            // At least two melee hits are required, so a single chance blow is not enough.
            Assert.True(Counter("RhinoController", "MeleeHits") - hits >= 2);
        }

        [Fact]
        public void ScorpionSweepsTheCrowdWithHerTailAndFightsHandToHandWhileItCools()
        {
            // The four hand-to-hand counters are summed, so any mix of punches, heavies, kicks or
            // combos counts as hand blows.
            string[] blows = { "Punches", "Heavies", "Kicks", "Combos" };
            // hand is the total before the fights. The loop and the assert below compare the same
            // sum against it.
            int sweeps = Counter("ScorpionController", "SweepHits"), hand = blows.Sum(b => Counter("ScorpionController", b));
            // Her hands come only while sting and sweep cool: the sting is set to its old, slower cooldown (VenomStingCooldown
            // = 3.2), the Boxers are sturdy and up to three fights are watched.
            Type rules = Type("ScorpionRules");
            // Rebinding the rules in finally puts the plug-in's own settings back even when a
            // fight or an assert throws.
            try
            {
                // ConfigVersion = 2 keeps the 3.2 sting cooldown as written. The migration test
                // below shows that version 1 would turn 3.2 into 1.1.
                Bind(rules, "scorpion-slow-sting.cfg", "[Scorpion]\nConfigVersion = 2\nVenomStingCooldown = 3.2\n");
                for (int fight = 0; fight < 3 && blows.Sum(b => Counter("ScorpionController", b)) == hand; fight++)
                    Battle(30f, 2f, new[] { Scorpion }, new[] { "Boxer", "Boxer", "Boxer" }, 1500f);
            }
            finally { Bind(rules); }
            // At least two sweep hits must land, and at least one hand blow must land on top of
            // them.
            Assert.True(Counter("ScorpionController", "SweepHits") - sweeps >= 2);
            Assert.True(blows.Sum(b => Counter("ScorpionController", b)) > hand);
        }

        [Fact]
        public void RhinoStaggersOnlyWhenOverAnEighthOfHisHealthComesWithinHalfASecond()
        {
            // The map is entered and the units are placed by hand, because this test deals damage
            // itself instead of waiting on a fight.
            GameHost.EnterBattleMap();
            Unit rhino = GameHost.Place(Rhino, Team.Red, new Vector3(0f, 0f, -3f));
            GameHost.Place("Boxer", Team.Blue, new Vector3(0f, 0f, 3f));
            Engine.Run(0.5f);
            GameHost.StartBattle();
            Engine.Run(0.5f);
            // The baseline is read after half a second of battle, so any stagger from before this
            // point is not counted.
            int staggers = Counter("RhinoController", "Staggers");
            float max = rhino.data.maxHealth;
            // 0.11 of max health is below the eighth (0.125) that the name describes, so it must
            // not stagger him.
            rhino.data.healthHandler.TakeDamage(0.11f * max, Vector3.forward);
            // The 0.6 s that follow carry the 11% hit out of a half-second window before the next
            // pair arrives.
            Engine.Run(0.6f);
            Assert.Equal(staggers, Counter("RhinoController", "Staggers"));
            // The two hits of 0.07 come in the same instant and add up to 0.14 of max health. That
            // is over 0.125, so exactly one stagger must follow.
            rhino.data.healthHandler.TakeDamage(0.07f * max, Vector3.forward);
            rhino.data.healthHandler.TakeDamage(0.07f * max, Vector3.forward);
            Engine.Run(0.1f);
            Assert.Equal(staggers + 1, Counter("RhinoController", "Staggers"));
            // Steps at 60 a second until the battle leaves BattleState or 20 s pass, so the fight
            // is played out before the test ends.
            for (float end = Time.time + 20f; Time.time < end && GameHost.State.GameState == Landfall.TABS.GameState.GameState.BattleState; ) Engine.Step(1f / 60f);
        }

        [Fact]
        public void ScorpionPoisonsAndBurnsRhinoUntilHeRagesAndFalls()
        {
            // Three counters from three parts: the poison component, the acid projectile and the
            // puddle it leaves.
            int applied = Counter("ScorpionPoison", "Applied"), acid = Counter("AcidGlob", "Hits"), puddles = Counter("AcidPuddle", "Spawned");
            List<Unit> units = null;
            // Her acid comes by chance while he is still far off (once she leaps in she stays close), so up to three fights are watched.
            for (int fight = 0; fight < 3 && Counter("AcidGlob", "Hits") == acid; fight++)
                units = host.Battle(20f, new[] { Scorpion }, new[] { Rhino, "Boxer" });
            // units[0] is Scorpion and units[1] is Rhino, so she must survive and he must fall.
            Assert.NotNull(Host.Part(units[0], "ScorpionController"));
            Assert.False(units[0].dead);
            Assert.True(units[1].dead);
            // At least one poisoning, one acid hit and one puddle are required across the watched
            // fights.
            Assert.True(Counter("ScorpionPoison", "Applied") > applied);
            Assert.True(Counter("AcidGlob", "Hits") > acid);
            Assert.True(Counter("AcidPuddle", "Spawned") > puddles);
            string log = host.Log.ToString();
            // Both log checks carry Rhino's instance id, so lines from other units or earlier
            // fights cannot match.
            Assert.Contains("Rhino rage: unit=" + units[1].GetInstanceID(), log);
            // The whole death line must match, including that his actions are cancelled and his
            // body is a ragdoll.
            Assert.Contains("Rhino died: unit=" + units[1].GetInstanceID() + "; actions cancelled, body is a ragdoll.", log);
        }

        [Fact]
        public void MysterioFightsWithDronesAndDecoysThatNeverCountForTheBattlesEnd()
        {
            // Two baselines are taken: his deploys and the shots his drones land.
            int deploys = Counter("MysterioController", "Deploys"), shots = Counter("MysterioDrone", "ShotHits");
            GameHost.EnterBattleMap();
            Unit mysterio = GameHost.Place(Mysterio, Team.Red, new Vector3(0f, 0f, -6f));
            // Two Boxers and an Archer stand 12 m from him and spread 2 m apart.
            var enemies = new[] { GameHost.Place("Boxer", Team.Blue, new Vector3(-2f, 0f, 6f)), GameHost.Place("Boxer", Team.Blue, new Vector3(0f, 0f, 6f)), GameHost.Place("Archer", Team.Blue, new Vector3(2f, 0f, 6f)) };
            Engine.Run(0.5f);
            GameHost.StartBattle();
            Unit[] decoys = new Unit[0];
            // Each 1/60 s step searches every Unit for the decoy blueprint, and the loop stops at
            // the first decoy found, after 15 s, or when the battle ends.
            for (float end = Time.time + 15f; Time.time < end && decoys.Length == 0 && GameHost.State.GameState == Landfall.TABS.GameState.GameState.BattleState; Engine.Step(1f / 60f))
                decoys = UnityEngine.Object.FindObjectsOfType<Unit>().Where(u => u.unitBlueprint && u.unitBlueprint.name == "Marvel_Mysterio_Decoy").ToArray();
            Assert.NotEmpty(decoys);
            // Flattens every team's list of units that count toward the win.
            List<Unit> counted = TeamSystem.Instance.m_winConditionUnits.Values.SelectMany(l => l).ToList();
            Assert.Contains(mysterio, counted);
            // Only the first decoy found is checked for being left out.
            Assert.DoesNotContain(decoys[0], counted);
            // The battle then runs to its end, within 20 s, so every enemy has the chance to fall.
            for (float end = Time.time + 20f; Time.time < end && GameHost.State.GameState == Landfall.TABS.GameState.GameState.BattleState; ) Engine.Step(1f / 60f);
            Engine.Run(1f);
            Assert.All(enemies, u => Assert.True(u.dead));
            // At least three deploys must have happened over the whole battle.
            Assert.True(Counter("MysterioController", "Deploys") - deploys >= 3);
            Assert.True(Counter("MysterioDrone", "ShotHits") > shots);
            Assert.DoesNotContain("MysterioDrone.Create", host.Log.ToString());   // each drone was built, its sizes read from the pack's part name
        }

        [Fact]
        public void DoctorOctopusCatchesAnArrowFlyingAtHimWithAFreeTentacle()
        {
            // Only Intercepts is tracked. The test builds its own arrow instead of using an
            // Archer.
            int intercepts = Counter("OckController", "Intercepts");
            GameHost.EnterBattleMap();
            // Octavius and the Boxer stand 30 m apart, so nothing but the hand-made arrow comes
            // near him during the check.
            Unit ock = GameHost.Place(Ock, Team.Red, new Vector3(0f, 0f, -15f));
            GameHost.Place("Boxer", Team.Blue, new Vector3(0f, 0f, 15f));
            Engine.Run(0.5f);
            GameHost.StartBattle();
            Engine.Run(1f);
            // The arrow starts 8.5 m in front of his main rig, on the side the Boxer is on.
            Vector3 chest = ock.data.mainRig.position, from = chest + new Vector3(0f, 0f, 8.5f);
            // The arrow is put together from the game's parts: a small collider, a blue
            // TeamHolder, ProjectileHit and MoveTransform.
            var arrow = new GameObject("Arrow");
            arrow.transform.position = from;
            arrow.AddComponent<SphereCollider>().radius = 0.05f;
            var team = arrow.AddComponent<TeamHolder>();
            team.team = Team.Blue;
            arrow.AddComponent<ProjectileHit>().teamHolder = team;
            // At 12 m/s it would reach his chest in about 0.71 s, inside the 1.2 s run below.
            arrow.AddComponent<MoveTransform>().velocity = (chest - from).normalized * 12f;
            float health = ock.data.health;
            Engine.Run(1.2f);
            // Unity's bool conversion of an object is false once it is destroyed, so this asserts
            // that the arrow is gone.
            Assert.False(arrow);
            // Exactly one intercept is required, and his health must not change by even a
            // fraction.
            Assert.Equal(1, Counter("OckController", "Intercepts") - intercepts);
            Assert.Equal(health, ock.data.health);
            for (float end = Time.time + 20f; Time.time < end && GameHost.State.GameState == Landfall.TABS.GameState.GameState.BattleState; ) Engine.Step(1f / 60f);
        }

        [Fact]
        public void AnArrowThatStrikesAMysterioDroneDamagesItThroughTheHook()
        {
            // He and the Boxer stand 30 m apart, so the drone is reached before any melee starts.
            GameHost.EnterBattleMap();
            GameHost.Place(Mysterio, Team.Red, new Vector3(0f, 0f, -15f));
            GameHost.Place("Boxer", Team.Blue, new Vector3(0f, 0f, 15f));
            Engine.Run(0.5f);
            GameHost.StartBattle();
            Type type = Type("MysterioDrone");
            Component drone = null;
            // Searches each step for up to 5 s. The !drone check uses Unity's bool conversion, so
            // the search stops once a live drone is found.
            for (float end = Time.time + 5f; Time.time < end && !drone; Engine.Step(1f / 60f)) drone = (Component)UnityEngine.Object.FindObjectsOfType(type).FirstOrDefault();
            Assert.NotNull(drone);
            // A further second passes before HP is read, after the drone has been deployed.
            Engine.Run(1f);
            // HP is a private instance field of the drone, read through reflection before and
            // after the hit.
            FieldInfo hp = type.GetField("HP", BindingFlags.Instance | BindingFlags.NonPublic);
            float before = (float)hp.GetValue(drone);
            // The arrow's start and its aim are both taken from this one snapshot of the drone's
            // position.
            Vector3 at = drone.transform.position, from = at + new Vector3(0f, 1f, 0f);   // from just above, clear of Mysterio, before the drone moves off
            var arrow = new GameObject("Arrow");
            arrow.transform.position = from;
            var team = arrow.AddComponent<TeamHolder>();
            team.team = Team.Blue;
            arrow.AddComponent<ProjectileHit>().teamHolder = team;
            // At 60 m/s the arrow covers the 1 m in about one 1/60 s step, well inside the 0.3 s
            // run.
            arrow.AddComponent<MoveTransform>().velocity = (at - from).normalized * 60f;
            Engine.Run(0.3f);
            // The drone's HP must have dropped by exactly 60.
            Assert.Equal(before - 60f, (float)hp.GetValue(drone));
            for (float end = Time.time + 20f; Time.time < end && GameHost.State.GameState == Landfall.TABS.GameState.GameState.BattleState; ) Engine.Step(1f / 60f);
        }

        [Fact]
        public void MysterioWithNoDroneIsExposedAndFallsBackOnHisWristBlasterAndATrap()
        {
            // These four baselines cover his exposure, his deploys and the trap being set and set
            // off.
            int exposures = Counter("MysterioController", "Exposures"), deploys = Counter("MysterioController", "Deploys");
            int placed = Counter("MysterioTrap", "Placed"), fired = Counter("MysterioTrap", "Fired");
            var states = new HashSet<string>();
            var blasts = new List<float>();
            // With StartDrones and DroneReserve both at 0 he begins with no drone and has none to
            // call, and Settings restores both values afterwards.
            Settings(new[] { "StartDrones", "DroneReserve" }, new[] { 0f, 0f }, () =>
            {
                GameHost.EnterBattleMap();
                Unit mysterio = GameHost.Place(Mysterio, Team.Red, new Vector3(0f, 0f, -10f));
                // Two Boxers stand 20 m and about 22 m from him, one offset 1.5 m to the side.
                Unit[] boxers = { GameHost.Place("Boxer", Team.Blue, new Vector3(0f, 0f, 10f)), GameHost.Place("Boxer", Team.Blue, new Vector3(1.5f, 0f, 12f)) };
                Engine.Run(0.5f);
                GameHost.StartBattle();
                Component c = Host.Part(mysterio, "MysterioController");
                // Each step records his state, and the loop ends when both Boxers are dead or 15 s
                // pass.
                for (float end = Time.time + 15f; Time.time < end && !boxers.All(b => b.dead); )
                {
                    // was and hp are read before the step, so a change in state can be matched
                    // with the health lost in that same step.
                    string was = State(c);
                    float hp = boxers.Sum(b => b.data.health);
                    Engine.Step(1f / 60f);
                    states.Add(State(c));
                    // The wrist blaster lands as its wind-up ends.
                    if (was == "FalseBeam" && State(c) == "Recovery" && Field(c, "Move").ToString() == "Blaster") blasts.Add(hp - boxers.Sum(b => b.data.health));
                }
                // The fall-back attacks alone must have killed both Boxers.
                Assert.All(boxers, b => Assert.True(b.dead));
                // The battle is played out inside body, before Settings puts the drone counts
                // back.
                for (float end = Time.time + 5f; Time.time < end && GameHost.State.GameState == Landfall.TABS.GameState.GameState.BattleState; ) Engine.Step(1f / 60f);
            });
            Assert.Contains("Exposed", states);
            // Exactly one exposure is required, and the deploy count must not change because he
            // had no drone to send.
            Assert.Equal(1, Counter("MysterioController", "Exposures") - exposures);
            Assert.Equal(deploys, Counter("MysterioController", "Deploys"));
            // One step's total health loss across both Boxers must equal BlasterDamage exactly.
            // The value is read from MysterioRules, not written into the test.
            Assert.Contains(Static<float>(Type("MysterioRules"), "BlasterDamage"), blasts);
            // The trap must be placed once and set off once.
            Assert.Equal(1, Counter("MysterioTrap", "Placed") - placed);
            Assert.Equal(1, Counter("MysterioTrap", "Fired") - fired);   // a boxer walked onto it
        }

        [Fact]
        public void MysterioSmokesShocksAndStrikesACrowdWithTheGrandIllusionFromEveryDrone()
        {
            // Baselines for his beams, smokes and shocks, for the smoke's slows and misses, and
            // for the Grand Illusion strikes.
            int beamHits = Counter("MysterioController", "BeamHits"), smokes = Counter("MysterioController", "Smokes"), shocks = Counter("MysterioController", "Shocks");
            int slowed = Counter("MysterioSmoke", "Slowed"), misses = Counter("MysterioSmoke", "Misses");
            int grands = Counter("MysterioController", "Grands"), grandHits = Counter("MysterioController", "GrandHits");
            // mark limits the regex below to this test's log. landed stays -1 until the smoke test
            // below has run once.
            int mark = host.Log.ToString().Length, landed = -1;
            bool giant = false;
            var shockBlows = new List<float>();
            // The drones, the false beam and traps deal no damage, so the crowd lives until the Grand Illusion is ready.
            Settings(new[] { "DroneShotDamage", "FalseBeamDamage", "TrapDamage" }, new[] { 0f, 0f, 0f }, () =>
            {
                GameHost.EnterBattleMap();
                // He stands at z = -10. Four Boxers stand around z = 10 and two stand at z = -6, 4
                // m in front of him.
                Unit mysterio = GameHost.Place(Mysterio, Team.Red, new Vector3(0f, 0f, -10f));
                // The pair beside him comes from the crowd's side, so his smoke retreat leads away from the crowd (into it, all six fell him).
                var crowd = new[] { new Vector3(-1f, 0f, 10f), new Vector3(1f, 0f, 10f), new Vector3(0f, 0f, 11.5f), new Vector3(0f, 0f, 8.5f), new Vector3(-1f, 0f, -6f), new Vector3(1f, 0f, -6f) }
                    .Select(p => GameHost.Place("Boxer", Team.Blue, p)).ToArray();
                Engine.Run(0.5f);
                GameHost.StartBattle();
                Component c = Host.Part(mysterio, "MysterioController");
                // The loop ends when both GrandHits and Shocks have risen, after 20 s, or if he
                // dies.
                for (float end = Time.time + 20f; Time.time < end && (Counter("MysterioController", "GrandHits") == grandHits || Counter("MysterioController", "Shocks") == shocks) && !mysterio.dead; )
                {
                    string was = State(c);
                    int shocked = Counter("MysterioController", "Shocks");
                    // Each Boxer's health before the step, so that losses can be matched to a
                    // shock in this step.
                    float[] hp0 = crowd.Select(u => u.data.health).ToArray();
                    Engine.Step(1f / 60f);
                    // Only the Boxers that lost health in the step where Shocks rose are recorded,
                    // with each one's loss kept separately.
                    if (Counter("MysterioController", "Shocks") > shocked) shockBlows.AddRange(crowd.Select((u, i) => hp0[i] - u.data.health).Where(d => d > 0f));
                    // giant stays true once MysterioGiant's static Live list has held anything,
                    // even if the giant is gone later.
                    giant |= Static<System.Collections.IList>(Type("MysterioGiant"), "Live").Count > 0;
                    // Runs once, on the step he first enters SmokeReposition.
                    if (landed < 0 && was != "SmokeReposition" && State(c) == "SmokeReposition")
                    {
                        // Twenty blows while he still stands in his fresh smoke: the hook makes some of them miss.
                        float hp = mysterio.data.health;
                        // Each of the 20 blows deals 10 damage and names crowd[0] as its source.
                        for (int i = 0; i < 20; i++) mysterio.data.healthHandler.TakeDamage(10f, Vector3.forward, crowd[0]);
                        // For example, a drop of 120 health rounds to 12 blows landed, which
                        // leaves 8 missed.
                        landed = Mathf.RoundToInt((hp - mysterio.data.health) / 10f);
                    }
                }
            });
            // Runs after Settings has restored the three damage values, and lets the battle end
            // within 10 s.
            for (float end = Time.time + 10f; Time.time < end && GameHost.State.GameState == Landfall.TABS.GameState.GameState.BattleState; ) Engine.Step(1f / 60f);
            Assert.True(Counter("MysterioController", "BeamHits") > beamHits);   // the 'magic' beam is a drone's shot
            Assert.True(Counter("MysterioController", "Smokes") > smokes);
            Assert.True(Counter("MysterioSmoke", "Slowed") > slowed);
            // Between 1 and 19 landed means the smoke made some blows miss but not all of them.
            Assert.InRange(landed, 1, 19);
            // The Misses counter must account for at least every blow that did not land.
            Assert.True(Counter("MysterioSmoke", "Misses") - misses >= 20 - landed);
            Assert.True(Counter("MysterioController", "Shocks") > shocks);
            Assert.Contains(Static<float>(Type("MysterioRules"), "ShockDamage"), shockBlows);   // the gauntlet's blow on a boxer beside him
            // Exactly one Grand Illusion is required, the giant must have been seen, and at least
            // three of its hits must have landed.
            Assert.Equal(1, Counter("MysterioController", "Grands") - grands);
            Assert.True(giant);
            Assert.True(Counter("MysterioController", "GrandHits") - grandHits >= 3);
            // The strike's log line must show three drones and between three and six enemies hit.
            Assert.Matches(@"Mysterio Grand Illusion strike: drones=3 enemies hit=[3-6]", host.Log.ToString().Substring(mark));
        }

        [Fact]
        public void MysterioSettingsKeepADistanceBandAndNeverStartWithMoreDronesThanTheMost()
        {
            // The bound values are read back from MysterioRules' static fields after each Bind.
            Type rules = Type("MysterioRules");
            try
            {
                // The file asks for a minimum above its maximum, more starting drones than the
                // most allowed, and a miss chance above 1.
                Bind(rules, "mysterio-odd.cfg", "[Mysterio]\nKeepDistanceMin = 20\nKeepDistanceMax = 5\nMaxDrones = 2\nStartDrones = 6\nSmokeMissChance = 3\n");
                // The test expects a KeepMax of 22, which lies above the minimum of 20 instead of
                // taking the 5 asked for.
                Assert.Equal(22f, Static<float>(rules, "KeepMax"));
                // StartDrones is held to MaxDrones, so 6 becomes 2.
                Assert.Equal(2, Static<int>(rules, "StartDrones"));
                // A miss chance of 3 is read back as 0.8.
                Assert.Equal(0.8f, Static<float>(rules, "SmokeMiss"));
            }
            finally { Bind(rules); }
            // After the rebind in finally, these are the values bound from the plug-in's own
            // config.
            Assert.Equal(13f, Static<float>(rules, "KeepMax"));
            Assert.Equal(3, Static<int>(rules, "StartDrones"));
        }

        [Fact]
        public void RhinoSettingsMigrateOldDefaultsOnlyFromAnOldConfigVersion()
        {
            // Each Bind below writes a new file to the host's config folder and rebinds RhinoRules
            // from it alone.
            Type rules = Type("RhinoRules");
            try
            {
                // ConfigVersion = 1 counts as old. Health 3400 and HeavyHookDamage 135 are
                // replaced, but ChargeDamage 300 is not.
                Bind(rules, "rhino-old.cfg", "[Rhino]\nConfigVersion = 1\nHealth = 3400\nHeavyHookDamage = 135\nChargeDamage = 300\n");
                Assert.Equal(9000f, Static<float>(rules, "Health"));
                // The file key HeavyHookDamage is read back through the static field HookDamage.
                Assert.Equal(320f, Static<float>(rules, "HookDamage"));
                Assert.Equal(300f, Static<float>(rules, "ChargeDamage"));   // not an old default: the user's value stays
                // With ConfigVersion = 4 the same two values count as the user's own and stay as
                // written.
                Bind(rules, "rhino-current.cfg", "[Rhino]\nConfigVersion = 4\nHealth = 3400\nHeavyHookDamage = 135\n");
                Assert.Equal(3400f, Static<float>(rules, "Health"));
                Assert.Equal(135f, Static<float>(rules, "HookDamage"));
                // An older build's health moves to 9000 in the file too, so the next launch, reading it again, keeps it.
                Bind(rules, "rhino-4200.cfg", "[Rhino]\nConfigVersion = 3\nHealth = 4200\n");
                // The file is reopened as a new ConfigFile. Bind returns the value stored in the
                // file, and the 0f default would apply only if the key were absent.
                Assert.Equal(9000f, new ConfigFile(Path.Combine(host.ConfigDir, "rhino-4200.cfg")).Bind("Rhino", "Health", 0f).Value);
            }
            finally { Bind(rules); }
            // After the rebind in finally, Health comes from the plug-in's own config, which also
            // gives 9000.
            Assert.Equal(9000f, Static<float>(rules, "Health"));
        }

        [Fact]
        public void ScorpionSettingsMigrateOldDefaultsOnlyFromAnOldConfigVersion()
        {
            // StingCooldown is the static field bound from the file key VenomStingCooldown.
            Type rules = Type("ScorpionRules");
            try
            {
                // Under version 1 a cooldown of 3.2 counts as an old default and becomes 1.1,
                // while Health 3000 is not one and stays.
                Bind(rules, "scorpion-old.cfg", "[Scorpion]\nConfigVersion = 1\nVenomStingCooldown = 3.2\nHealth = 3000\n");
                Assert.Equal(1.1f, Static<float>(rules, "StingCooldown"));
                Assert.Equal(3000f, Static<float>(rules, "Health"));   // not an old default: the user's value stays
                // Under version 2 the same 3.2 is kept.
                Bind(rules, "scorpion-current.cfg", "[Scorpion]\nConfigVersion = 2\nVenomStingCooldown = 3.2\n");
                Assert.Equal(3.2f, Static<float>(rules, "StingCooldown"));
            }
            finally { Bind(rules); }
        }

        [Fact]
        public void ScorpionVenomStacksUpToTheCapAndRenewsRatherThanExtends()
        {
            // The battle is never started here, and Apply is called directly.
            int applied = Counter("ScorpionPoison", "Applied");
            GameHost.EnterBattleMap();
            Unit scorpion = GameHost.Place(Scorpion, Team.Red, new Vector3(0f, 0f, -6f)), rhino = GameHost.Place(Rhino, Team.Blue, new Vector3(0f, 0f, 6f));
            Engine.Run(0.5f);
            Type poison = Type("ScorpionPoison");
            // Apply is a private static method that takes the victim and the source as the
            // plug-in's own unit objects, so each call is for one venom dose.
            MethodInfo apply = poison.GetMethod("Apply", BindingFlags.Static | BindingFlags.NonPublic);
            // GUnit converts each Unity Unit into the object Apply expects.
            object victim = GUnit(rhino), source = GUnit(scorpion);
            // PoisonStacks is stored as a float and cast to int for the stack cap.
            int cap = (int)Static<float>(Type("ScorpionRules"), "PoisonStacks");
            // Two applications more than the cap test that Stacks never goes past it.
            for (int i = 0; i < cap + 2; i++) apply.Invoke(null, new[] { victim, source });
            apply.Invoke(null, new[] { source, source });   // his own side is never poisoned
            Component on = rhino.GetComponent(poison);
            // Stacks is a private field on the poison component attached to Rhino.
            Assert.Equal(cap, (int)poison.GetField("Stacks", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(on));
            // (give or take the float rounding of a late clock)
            Assert.InRange((float)poison.GetField("Until", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(on) - Time.time, 0f, Static<float>(Type("ScorpionRules"), "PoisonSeconds") + 0.001f);
            // Scorpion received no poison component from the call with herself as both victim and
            // source.
            Assert.Null(scorpion.GetComponent(poison));
            // Applied rose by exactly cap + 2, so the call on herself was not counted.
            Assert.Equal(cap + 2, Counter("ScorpionPoison", "Applied") - applied);
            Assert.Contains(rhino.GetComponentsInChildren<Rigidbody>(), b => b.drag > 0f);   // the slow
        }

        [Fact]
        public void RhinoChargingIntoAWallIsDazedAndTakesThirtyPercentMoreDamage()
        {
            // He stands at z = -12 and the Boxer at z = 12, so his charge runs along +z.
            int impacts = Counter("RhinoController", "WallImpacts");
            GameHost.EnterBattleMap();
            Unit rhino = GameHost.Place(Rhino, Team.Red, new Vector3(0f, 0f, -12f));
            GameHost.Place("Boxer", Team.Blue, new Vector3(0f, 0f, 12f));
            Engine.Run(0.5f);
            GameHost.StartBattle();
            Component c = Host.Part(rhino, "RhinoController");
            FieldInfo state = c.GetType().GetField("State", BindingFlags.Instance | BindingFlags.NonPublic);
            GameObject wall = null;
            // Up to 6 s are given for him to enter ChargeWindup, and the wall is placed only once,
            // since !wall ends the loop.
            for (float end = Time.time + 6f; Time.time < end && !wall; Engine.Step(1f / 60f))
                if (state.GetValue(c).ToString() == "ChargeWindup")
                {
                    // A wall put up across his run once he has chosen to charge.
                    wall = new GameObject("Wall");
                    // The wall is 7 m ahead of his main rig along +z, 12 m wide and 8 m tall, so
                    // the charge cannot go around it.
                    wall.transform.position = rhino.data.mainRig.position + new Vector3(0f, 0f, 7f);
                    wall.AddComponent<BoxCollider>().size = new Vector3(12f, 8f, 1f);
                }
            Assert.NotNull(wall);
            // He has up to 3 s to reach Staggered after the wall is placed.
            for (float end = Time.time + 3f; Time.time < end && state.GetValue(c).ToString() != "Staggered"; ) Engine.Step(1f / 60f);
            Assert.Equal("Staggered", state.GetValue(c).ToString());
            Assert.Equal(1, Counter("RhinoController", "WallImpacts") - impacts);
            // Vulnerable is the private flag that is set while he is dazed.
            Assert.True((bool)c.GetType().GetField("Vulnerable", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(c));
            float before = rhino.data.health;
            // Damage of 100 while he is dazed must take 130 health, to three decimal places.
            rhino.data.healthHandler.TakeDamage(100f, Vector3.forward);
            Assert.Equal(before - 130f, rhino.data.health, 3);
            Assert.Contains("Rhino hit a wall at", host.Log.ToString());
            // The test waits up to 3 s for him to leave Staggered.
            for (float end = Time.time + 3f; Time.time < end && state.GetValue(c).ToString() == "Staggered"; ) Engine.Step(1f / 60f);
            before = rhino.data.health;
            rhino.data.healthHandler.TakeDamage(100f, Vector3.forward);
            // The same 100 damage now takes exactly 100.
            Assert.Equal(before - 100f, rhino.data.health, 3);   // the daze is over, and with it the extra damage
            // The wall is destroyed before the battle is played out, so it is gone by the end of
            // the test.
            UnityEngine.Object.Destroy(wall);
            for (float end = Time.time + 20f; Time.time < end && GameHost.State.GameState == Landfall.TABS.GameState.GameState.BattleState; ) Engine.Step(1f / 60f);
        }

        [Fact]
        public void RhinoChargeStopsDeadAgainstAHeavyFoe()
        {
            // Charges is tracked too, so a stop that comes without a charge would fail.
            int stops = Counter("RhinoController", "HeavyStops"), charges = Counter("RhinoController", "Charges");
            GameHost.EnterBattleMap();
            Unit rhino = GameHost.Place(Rhino, Team.Red, new Vector3(0f, 0f, -12f)), heavy = GameHost.Place("Boxer", Team.Blue, new Vector3(0f, 0f, 12f));
            foreach (Rigidbody b in heavy.GetComponentsInChildren<Rigidbody>()) b.mass *= 400f;   // a Boxer as heavy as a giant
            // The heavy Boxer's health is raised to 1500 so that it survives the charge.
            heavy.data.health = heavy.data.maxHealth = 1500f;
            Engine.Run(0.5f);
            GameHost.StartBattle();
            Component c = Host.Part(rhino, "RhinoController");
            FieldInfo state = c.GetType().GetField("State", BindingFlags.Instance | BindingFlags.NonPublic);
            // The test waits up to 8 s for the first heavy stop.
            for (float end = Time.time + 8f; Time.time < end && Counter("RhinoController", "HeavyStops") == stops; ) Engine.Step(1f / 60f);
            Assert.Equal(1, Counter("RhinoController", "HeavyStops") - stops);
            Assert.Equal(1, Counter("RhinoController", "Charges") - charges);
            // The 0.8 s after the stop must not bring him back into Charging.
            Engine.Run(0.8f);
            Assert.NotEqual("Charging", state.GetValue(c).ToString());
            // He must still be on his own side of the heavy Boxer, that is, at a lower z.
            Assert.True(rhino.data.mainRig.position.z < heavy.data.mainRig.position.z);   // he did not run through
            for (float end = Time.time + 20f; Time.time < end && GameHost.State.GameState == Landfall.TABS.GameState.GameState.BattleState; ) Engine.Step(1f / 60f);
        }

        [Fact]
        public void ScorpionCatchesAnArcherWithHerTailLiftsItAndThrowsIt()
        {
            // Both grabs and throws are tracked, and each must rise by exactly one.
            int grabs = Counter("ScorpionController", "Grabs"), throws = Counter("ScorpionController", "Throws");
            GameHost.EnterBattleMap();
            GameHost.Place(Scorpion, Team.Red, new Vector3(0f, 0f, -1.5f));
            // A shooter just beyond her arms and within her tail's reach.
            Unit archer = GameHost.Place("Archer", Team.Blue, new Vector3(0f, 0f, 1.3f));
            Engine.Run(0.5f);
            GameHost.StartBattle();
            // standing is the Archer's rig height before the battle starts, and lifted records the
            // highest point reached while held.
            float standing = archer.data.mainRig.position.y, lifted = 0f;
            // The loop ends after the first throw or after 4 s.
            for (float end = Time.time + 4f; Time.time < end && Counter("ScorpionController", "Throws") == throws; Engine.Step(1f / 60f))
                if (archer.data.mainRig.GetComponent<ConfigurableJoint>()) lifted = Mathf.Max(lifted, archer.data.mainRig.position.y);   // held on the sting
            Assert.Equal(1, Counter("ScorpionController", "Grabs") - grabs);
            Assert.Equal(1, Counter("ScorpionController", "Throws") - throws);
            // The Archer must have been held more than half a metre above where it stood.
            Assert.True(lifted > standing + 0.5f);
            Assert.Null(archer.data.mainRig.GetComponent<ConfigurableJoint>());   // let go at the throw
            for (float end = Time.time + 20f; Time.time < end && GameHost.State.GameState == Landfall.TABS.GameState.GameState.BattleState; ) Engine.Step(1f / 60f);
            // The battle is played out, and the thrown Archer must end up dead.
            Assert.True(archer.dead);
        }

        [Fact]
        public void DoctorOctopusStopsAtALedgeAndRegripsAfterTheGroundGivesWay()
        {
            // The platform below is a box 40 m long, running from z = -36 to z = 4.
            int edges = Counter("OckController", "EdgeStops");
            GameHost.EnterBattleMap();
            var platform = new GameObject("Platform");
            platform.transform.position = new Vector3(0f, 1.75f, -16f);
            platform.AddComponent<BoxCollider>().size = new Vector3(30f, 3.5f, 40f);   // top 3.5 m up, its edge at z = 4
            Unit ock = GameHost.Place(Ock, Team.Red, new Vector3(0f, 0f, -12f)), boxer = GameHost.Place("Boxer", Team.Blue, new Vector3(0f, 0f, 12f));
            // The Boxer stays at z = 12, beyond the ledge, so Octavius keeps wanting to move on.
            boxer.GetComponent<Movement>().enabled = false;   // he waits below, past the ledge
            Engine.Run(0.5f);
            GameHost.StartBattle();
            Component c = Host.Part(ock, "OckController");
            // State and carrier are private fields. carrier is the Rigidbody he is carried on, and
            // it can be null.
            FieldInfo state = c.GetType().GetField("State", BindingFlags.Instance | BindingFlags.NonPublic), carrier = c.GetType().GetField("carrier", BindingFlags.Instance | BindingFlags.NonPublic);
            Func<string> now = () => state.GetValue(c).ToString();
            // Up to 12 s are given for the first edge stop.
            for (float end = Time.time + 12f; Time.time < end && Counter("OckController", "EdgeStops") == edges; ) Engine.Step(1f / 60f);
            Assert.True(Counter("OckController", "EdgeStops") > edges);
            Engine.Run(1.5f);
            Assert.Equal("Moving", now());   // he wants on, but stands at the ledge
            // After 1.5 s more his carrier must still lie between z = 0 and the edge at z = 4.
            Assert.InRange(((Rigidbody)carrier.GetValue(c)).position.z, 0f, 4f);
            // The platform is removed while he stands at its edge.
            UnityEngine.Object.Destroy(platform);
            // He has up to 2 s to enter Falling.
            for (float end = Time.time + 2f; Time.time < end && now() != "Falling"; ) Engine.Step(1f / 60f);
            Assert.Equal("Falling", now());
            Assert.Contains("Doctor Octopus lost his footing: unit=" + ock.GetInstanceID(), host.Log.ToString());
            // Up to 4 s are given for him to leave Falling.
            for (float end = Time.time + 4f; Time.time < end && now() == "Falling"; ) Engine.Step(1f / 60f);
            Assert.NotEqual("Falling", now());
            // The carrier must be non-null again once he is no longer falling.
            Assert.NotNull((Rigidbody)carrier.GetValue(c));   // back on his tentacles
            Assert.False(ock.dead);
            for (float end = Time.time + 20f; Time.time < end && GameHost.State.GameState == Landfall.TABS.GameState.GameState.BattleState; ) Engine.Step(1f / 60f);
        }

        [Fact]
        public void DoctorOctopusWalkingIntoAWallStopsAgainstIt()
        {
            // The wall spans z from -0.25 to 0.25 and stands 8 m tall and 30 m wide.
            GameHost.EnterBattleMap();
            var wall = new GameObject("Wall");
            wall.transform.position = new Vector3(0f, 4f, 0f);
            wall.AddComponent<BoxCollider>().size = new Vector3(30f, 8f, 0.5f);
            // He stands at z = -8 and the Boxer at z = 8, with the wall in the middle between
            // them.
            Unit ock = GameHost.Place(Ock, Team.Red, new Vector3(0f, 0f, -8f)), boxer = GameHost.Place("Boxer", Team.Blue, new Vector3(0f, 0f, 8f));
            boxer.GetComponent<Movement>().enabled = false;   // he waits behind the wall
            Engine.Run(0.5f);
            GameHost.StartBattle();
            Component c = Host.Part(ock, "OckController");
            FieldInfo carrier = c.GetType().GetField("carrier", BindingFlags.Instance | BindingFlags.NonPublic);
            float nearest = float.MinValue;
            // Over the full 6 s, the furthest z his carrier reaches is kept, and moments with no
            // carrier are skipped.
            for (float end = Time.time + 6f; Time.time < end; Engine.Step(1f / 60f)) { var cr = (Rigidbody)carrier.GetValue(c); if (cr) nearest = Mathf.Max(nearest, cr.position.z); }
            // -0.25 is the wall's near face, so the carrier must have come within 2 m of it
            // without passing it.
            Assert.InRange(nearest, -2f, -0.25f);   // he came up to the wall and stopped short of it, not at his goal 4.6 m from the Boxer
            // He must still be in Moving, held back by the wall rather than switched to another
            // state.
            Assert.Equal("Moving", c.GetType().GetField("State", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(c).ToString());
            // The Boxer is freed so that the battle can come to an end.
            boxer.GetComponent<Movement>().enabled = true;
            for (float end = Time.time + 20f; Time.time < end && GameHost.State.GameState == Landfall.TABS.GameState.GameState.BattleState; ) Engine.Step(1f / 60f);
        }

        [Fact]
        public void DoctorOctopusLiftsAFoeWithTwoTentaclesAndSlamsItDown()
        {
            // OckRules is rebound from a test file, and the finally rebinds it to the plug-in's
            // own config.
            Type rules = Type("OckRules");
            int slams = Counter("OckController", "Slams");
            bool slammed = false;
            try
            {
                // Every other tentacle move on a long cooldown, so the two arms are free for the slam.
                Bind(rules, "ock-slam.cfg", "[DoctorOctopus]\nPunchCooldown = 60\nSweepCooldown = 60\nSmashCooldown = 60\nThrustCooldown = 60\nGrabCooldown = 60\n");
                GameHost.EnterBattleMap();
                GameHost.Place(Ock, Team.Red, new Vector3(0f, 0f, -6f));
                // Three Boxers stand 2 m apart at z = 6, and each gets 1000 health so that a slam
                // does not simply end the fight.
                Unit[] boxers = new[] { -2f, 0f, 2f }.Select(x => GameHost.Place("Boxer", Team.Blue, new Vector3(x, 0f, 6f))).ToArray();
                foreach (Unit b in boxers) b.data.health = b.data.maxHealth = 1000f;
                Engine.Run(0.5f);
                GameHost.StartBattle();
                float[] was = boxers.Select(b => b.data.health).ToArray();
                // was is taken before every step, so when the loop ends it holds each Boxer's
                // health from just before the step in which Slams rose.
                for (float end = Time.time + 15f; Time.time < end && Counter("OckController", "Slams") == slams; )
                {
                    was = boxers.Select(b => b.data.health).ToArray();
                    Engine.Step(1f / 60f);
                }
                // Exactly one slam is required.
                Assert.Equal(1, Counter("OckController", "Slams") - slams);
                // The lead arm's slam lands on the held victim in that step.
                slammed = boxers.Where((b, i) => was[i] - b.data.health >= Static<float>(rules, "SlamDamage")).Any();
                // Every Boxer is killed so the battle can end before the settings are put back.
                foreach (Unit b in boxers) b.data.healthHandler.Die(null);
            }
            finally { Bind(rules); }
            // The check comes after the finally, so OckRules is already rebound when it fails.
            Assert.True(slammed);
            for (float end = Time.time + 20f; Time.time < end && GameHost.State.GameState == Landfall.TABS.GameState.GameState.BattleState; ) Engine.Step(1f / 60f);
        }

        // ---- helpers

        static Type Type(string name) { return Goblin.GetType("MarvelPrototype.GreenGoblin." + name, true); }

        /// <summary>
        /// Every counter is a static int field, read as it stands at that moment.
        /// </summary>
        static int Counter(string type, string field) { return Static<int>(Type(type), field); }

        /// <summary>
        /// Finds both public and non-public static fields. GetField returns null when there is no
        /// such field, and GetValue then throws.
        /// </summary>
        static T Static<T>(Type type, string field) { return (T)type.GetField(field, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).GetValue(null); }

        /// <summary>
        /// Returns whatever GoblinWorld.Get gives back for the Unit. That object is what
        /// ScorpionPoison.Apply accepts.
        /// </summary>
        static object GUnit(Unit u)
        {
            // The lookup throws if the type is missing, because Type passes true to GetType.
            Type world = Type("GoblinWorld");
            return world.GetMethod("Get", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { u });
        }

        /// <summary>
        /// Reads only non-public instance fields declared on the component's own type.
        /// </summary>
        static object Field(Component c, string name) { return c.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(c); }

        /// <summary>
        /// Gives the State field as its enum name, for example "FalseBeam".
        /// </summary>
        static string State(Component mysterio) { return Field(mysterio, "State").ToString(); }

        // Runs `body` with [Mysterio] settings changed in the plug-in's config and bound as at launch, then puts them back.
        static void Settings(string[] keys, float[] values, Action body)
        {
            // Every key is bound and restored on this one plug-in ConfigFile, and it is the one
            // MysterioRules binds from.
            ConfigFile cfg = PluginConfig();
            MethodInfo bind = Type("MysterioRules").GetMethod("Bind", BindingFlags.Static | BindingFlags.NonPublic);
            // Bind returns an existing entry with its stored value. The 0f default is used only
            // when a key is not there yet.
            ConfigEntry<float>[] entries = keys.Select(k => cfg.Bind("Mysterio", k, 0f)).ToArray();
            // The old values are saved first so that the finally below can write them back.
            float[] old = entries.Select(e => e.Value).ToArray();
            try
            {
                // The new values are written to the entries first, and MysterioRules.Bind then
                // reads all of them at once.
                for (int i = 0; i < keys.Length; i++) entries[i].Value = values[i];
                bind.Invoke(null, new object[] { cfg });
                body();
            }
            finally
            {
                // Runs even when body throws, so the tests that follow see the same values as
                // before.
                for (int i = 0; i < keys.Length; i++) entries[i].Value = old[i];
                bind.Invoke(null, new object[] { cfg });
            }
        }

        // Binds a rules class as at launch to a settings file of that text in the host's config folder, or with no file to
        // the plug-in's own settings again.
        void Bind(Type rules, string file = null, string text = null)
        {
            // file is replaced by its full path inside the config folder. WriteAllText overwrites
            // a file left by an earlier run.
            if (file != null) File.WriteAllText(file = Path.Combine(host.ConfigDir, file), text);
            // Rebinding with no file uses the plug-in's own ConfigFile, which restores the
            // settings read at launch.
            rules.GetMethod("Bind", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { file == null ? PluginConfig() : new ConfigFile(file) });
        }

        static ConfigFile PluginConfig()
        {
            // The plug-in is found by its component's type name on a root object. First throws if
            // no root carries it, and Unity's bool conversion skips null results.
            Component plugin = Engine.Roots().Select(g => g.GetComponents<Component>().FirstOrDefault(c => c.GetType().Name == "GoblinPlugin")).First(c => c);
            // The component is cast to BaseUnityPlugin, whose Config is the plug-in's ConfigFile.
            return ((BepInEx.BaseUnityPlugin)plugin).Config;
        }

        // A battle with the lines placed `apart` metres from the middle (the host places them 6 m out).
        static List<Unit> Battle(float seconds, float apart, string[] red, string[] blue, float health = 0f)
        {
            // Red units are added to the list first and blue after, so units[i] for i below
            // red.Length are red.
            GameHost.EnterBattleMap();
            var units = new List<Unit>();
            // Each line is centred on x = 0 with 2.5 m between units. For example, three units
            // stand at x = -2.5, 0 and 2.5.
            for (int i = 0; i < red.Length; i++) units.Add(GameHost.Place(red[i], Team.Red, new Vector3((i - (red.Length - 1) * 0.5f) * 2.5f, 0f, -apart)));
            for (int i = 0; i < blue.Length; i++) units.Add(GameHost.Place(blue[i], Team.Blue, new Vector3((i - (blue.Length - 1) * 0.5f) * 2.5f, 0f, apart)));
            // A health above 0 replaces the health and max health of blue units only.
            if (health > 0f) foreach (Unit u in units.Skip(red.Length)) u.data.health = u.data.maxHealth = health;
            Engine.Run(0.5f);
            GameHost.StartBattle();
            // Stops early once the battle leaves BattleState.
            for (float end = Time.time + seconds; Time.time < end && GameHost.State.GameState == Landfall.TABS.GameState.GameState.BattleState; ) Engine.Step(1f / 60f);
            // One more second passes after the fight, so deaths and counters can settle before the
            // caller reads them.
            Engine.Run(1f);
            return units;
        }
    }
}
