// Bruce Banner / Hulk: plug-in 001's Banner with its one intercepted death (a hit or the native ice death), and, with
// plug-in 002 loaded, the reworked Hulk form that takes that transformation over; 001's own Hulk when 002 hands back.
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
    public sealed class HulkTests
    {
        const string Banner = "Bruce Banner / Hulk";
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        readonly Host host;
        public HulkTests(Host host) { this.host = host; }

        static Type T(string name) { return AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name)).First(t => t != null); }
        static object Get(object o, string field) { return (o as Type ?? o.GetType()).GetField(field, Any).GetValue(o is Type ? null : o); }
        static void Set(object o, string field, object value) { o.GetType().GetField(field, Any).SetValue(o, value); }
        static object Call(object o, string method, params object[] args) { return (o as Type ?? o.GetType()).GetMethod(method, Any).Invoke(o is Type ? null : o, args); }
        static int Counter(string field) { return (int)Get(T("MarvelPrototype.GreenGoblin.HulkBrute"), field); }

        // The host's battle, with a hook before the start and on every frame, for the paths a plain battle cannot reach.
        static List<Unit> Battle(float seconds, string[] blue, Action<Unit> before, Action<Unit> frame, float bannerZ = -6f)
        {
            GameHost.EnterBattleMap();
            var units = new List<Unit> { GameHost.Place(Banner, Team.Red, new Vector3(0f, 0f, bannerZ)) };
            for (int i = 0; i < blue.Length; i++) units.Add(GameHost.Place(blue[i], Team.Blue, new Vector3((i - (blue.Length - 1) * 0.5f) * 2.5f, 0f, 6f)));
            Engine.Run(1f);
            before(units[0]);
            GameHost.StartBattle();
            float end = Time.time + seconds;
            while (Time.time < end && GameHost.State.GameState == Landfall.TABS.GameState.GameState.BattleState) { Engine.Step(1f / 60f); frame(units[0]); }
            Engine.Run(1.5f);
            return units;
        }

        [Fact]
        public void BannersLethalHitIsTakenOverByTheReworkedHulkWhoSmashesTheBoxers()
        {
            int start = host.Log.ToString().Length, hits = Counter("Hits");
            List<Unit> units = host.Battle(12f, new[] { Banner }, new[] { "Boxer", "Boxer", "Boxer" });
            string log = host.Log.ToString().Substring(start);
            Unit hulk = units[0];
            Component rework = Host.Part(hulk, "HulkRework"), core = Host.Part(hulk, "HulkController");
            Assert.False(hulk.dead);
            Assert.Equal(16000f, hulk.data.maxHealth);
            Assert.Equal("Hulk", Get(rework, "Stage").ToString());
            Assert.NotNull(Host.Part(hulk, "HulkBody"));
            Assert.NotNull(Host.Part(hulk, "HulkBrute"));
            Assert.All(units.Skip(1), u => Assert.True(u.dead));
            Assert.True(Counter("Hits") > hits);
            Assert.Contains("Banner first lethal hit prevented; transformation starts", log);
            Assert.Contains("Banner -> Hulk: transformation taken over", log);
            Assert.Contains("Hulk formed: new model, active ragdoll, HP 16000", log);
            // 001's controller stood aside: its own morph never finished, and its clock follows the form's acts.
            Assert.DoesNotContain("Hulk transformation complete", log);
            Assert.True((bool)Get(Get(core, "Clock"), "Used"));
            Assert.StartsWith("Hulk", Get(Get(core, "Clock"), "State").ToString());
            Assert.Contains("[Hulk]", host.Config("gallevia.marvelprototype.greengoblin"));
            Assert.Contains("HeightMeters = 3.6", host.Config("gallevia.marvelprototype.greengoblin"));
        }

        [Fact]
        public void BannersNativeIceDeathIsRoutedIntoTheInterception()
        {
            int start = host.Log.ToString().Length;
            Component rework = null;
            bool seen = false, thawed = false;
            List<Unit> units = Battle(12f, new[] { "Ice Archer", "Ice Archer", "Ice Archer" }, banner => rework = Host.Part(banner, "HulkRework"), banner =>
            {
                if (seen || Get(rework, "Stage").ToString() == "Banner") return;
                // The frame the morph starts: the frozen death was skipped and the effect thawed away.
                seen = true;
                RigidbodyHolder rigs = banner.GetComponent<RigidbodyHolder>();
                thawed = banner.GetComponent<Effect_IceArrow>() == null && rigs.AllDrags.SequenceEqual(rigs.defaultDrags) && banner.GetComponent<UnitColorHandler>().amount == 0f;
            });
            string log = host.Log.ToString().Substring(start);
            Assert.True(seen);
            Assert.True(thawed);
            Assert.Contains("Banner first lethal hit prevented", log);
            Assert.Contains("Hulk formed", log);
            Assert.Contains("Banner fatal-ice interception installed before Effect_IceArrow.StandardDeath", host.Log.ToString());
        }

        [Fact]
        public void WhenTheReworkHandsBack001MorphsBannerItselfAndFightsWithItsOwnMoves()
        {
            int start = host.Log.ToString().Length;
            Component core = null;
            List<Unit> units = Battle(14f, new[] { "Boxer", "Boxer", "Boxer" }, banner =>
            {
                Component rework = Host.Part(banner, "HulkRework");
                Set(rework, "Stage", Enum.Parse(rework.GetType().GetNestedType("Phase"), "Failed"));
                core = Host.Part(banner, "HulkController");
            }, banner => { });
            string log = host.Log.ToString().Substring(start);
            Assert.Contains("Banner first lethal hit prevented; transformation starts", log);
            Assert.Contains("Hulk transformation complete; second lethal hit will use native death", log);
            Assert.Null(Host.Part(units[0], "HulkBody"));
            Assert.Equal(16000f, units[0].data.maxHealth);
            Assert.True((int)Get(core, "AttackCount") > 0);
            Assert.True(units.Skip(1).Count(u => u.dead) >= 2);
        }

        [Fact]
        public void TheHulkFormsNativeDeathFallsAndLeavesATornBannerCorpse()
        {
            int start = host.Log.ToString().Length;
            Component rework = null;
            bool struck = false, roared = false;
            List<Unit> units = Battle(14f, new[] { "Boxer", "Boxer", "Boxer", "Boxer", "Boxer", "Boxer" }, banner => rework = Host.Part(banner, "HulkRework"), hulk =>
            {
                if (struck || Get(rework, "Stage").ToString() != "Hulk") return;
                struck = true;
                // The form roars through 001's HulkAudio with its HulkSound.Roar, found by name.
                roared = Engine.Roots().Any(g => g.name == "Marvel_Hulk_Roar_Audio");
                hulk.data.healthHandler.TakeDamage(hulk.data.health + 1f, Vector3.back, null, DamageType.Default);
            });
            string log = host.Log.ToString().Substring(start);
            Unit banner = units[0];
            Assert.True(struck);
            Assert.True(roared);
            Assert.True(banner.dead);
            Assert.Equal("Corpse", Get(rework, "Stage").ToString());
            Assert.Null(Host.Part(banner, "HulkBody"));
            Assert.Null(Host.Part(banner, "HulkBrute"));
            Assert.All(banner.GetComponentsInChildren<Rigidbody>(), r => Assert.False(r.isKinematic));
            Assert.Contains("Hulk final death (native): limp, corpse returns to torn Banner", log);
            Assert.Contains("Hulk corpse is torn Banner now", log);
        }

        [Fact]
        public void AnEnemyWidowCalmsTheReworkedHulk()
        {
            int calms = Counter("Calms");
            string log = "";
            // Whether the Widow lives to reach him depends on the fight's draws, so she gets up to six battles.
            for (int i = 0; i < 6 && !log.Contains("WIDOW_HULK_CALM starts"); i++)
            {
                int start = host.Log.ToString().Length;
                host.Battle(20f, new[] { Banner }, new[] { "Black Widow / Natasha Romanoff" });
                log = host.Log.ToString().Substring(start);
                Assert.Contains("Hulk formed", log);
            }
            // 001's scene is let in by 002's Clear gate for the form, and the form's brute stands still for it.
            Assert.Matches(@"WIDOW_HULK_CALM starts; allied=False, Hulk=\d+", log);
            Assert.True(Counter("Calms") > calms);
        }

        [Fact]
        public void BannerTransformsOnceAndASecondFatalBlowAfterTheMorphKills()
        {
            object clock = Activator.CreateInstance(T("MarvelPrototype.HulkCombatClock"), true);
            Assert.True((bool)Call(clock, "Fatal", 10f));
            Assert.Equal("BannerDeath", Get(clock, "State").ToString());
            Assert.True((bool)Call(clock, "Fatal", 11f));
            Assert.False((bool)Call(clock, "TransformTick", 10.5f));
            Assert.Equal("Transforming", Get(clock, "State").ToString());
            Assert.True((bool)Call(clock, "TransformTick", 13f));
            Assert.Equal("HulkIdle", Get(clock, "State").ToString());
            Assert.False((bool)Call(clock, "Fatal", 20f));
            Assert.Equal("Dead", Get(clock, "State").ToString());
        }

        [Fact]
        public void EveryThirdLongRangeChoiceSkipsTheSuperJumpForTheGroundChunk()
        {
            Type clockType = T("MarvelPrototype.HulkCombatClock");
            object clock = Activator.CreateInstance(clockType, true);
            Set(clock, "State", Enum.Parse(T("MarvelPrototype.HulkState"), "HulkIdle"));
            object far = Activator.CreateInstance(T("MarvelPrototype.HulkSituation"));
            Set(far, "Distance", 20f); Set(far, "Grounded", true); Set(far, "Clear", true);
            string Pick() { return Convert.ToString(Call(clock, "Select", far, 1f)); }
            Assert.Equal(new[] { "SuperJump", "GroundChunk", "SuperJump" }, new[] { Pick(), Pick(), Pick() });
            Set(far, "Clear", false);
            Assert.Equal("", Pick());
        }

        [Fact]
        public void TheFormGrowsFromBannersSizeToTwoAndAQuarterBetweenHalfASecondAndTwoAndAHalf()
        {
            Type rework = T("MarvelPrototype.GreenGoblin.HulkRework");
            float Growth(float t) { return (float)Call(rework, "GrowthAt", t); }
            Assert.Equal(1f, Growth(0.3f));
            Assert.Equal(1.575f, Growth(1.525f), 3);
            Assert.Equal(2.15f, Growth(2.55f), 3);
            Assert.Equal(2.15f, Growth(4f), 3);
        }

        [Fact]
        public void The001HulksGrabCatchesBoxersAndThrowsThem()
        {
            bool caught = false, thrown = false;
            // Banner is struck down on the first frame, 8 m from the Boxers, so the morph ends as they arrive: standing at
            // full height among them, their punches (pushes from fist to pelvis) would throw him upward, and a grab begun in
            // the air misses. His hand reaches a Boxer when he is low, as after a smash; whether the 1 s catch window is met
            // still depends on the fight's draws, so he gets up to four battles.
            for (int i = 0; i < 4 && !thrown; i++)
            {
                Component core = null;
                bool struck = false;
                Battle(10f, new[] { "Boxer", "Boxer", "Boxer" }, banner =>
                {
                    Component rework = Host.Part(banner, "HulkRework");
                    Set(rework, "Stage", Enum.Parse(rework.GetType().GetNestedType("Phase"), "Failed"));
                    core = Host.Part(banner, "HulkController");
                }, banner =>
                {
                    if (!struck) { struck = true; banner.data.healthHandler.TakeDamage(banner.data.health + 1f, Vector3.back, null, DamageType.Default); }
                    caught |= Get(Get(core, "Clock"), "State").ToString() == "HulkThrow";
                    thrown |= UnityEngine.Object.FindObjectsOfType<Unit>().Any(u => u.Team == Team.Blue && Host.Part(u, "HulkThrownUnit"));
                }, -2f);
            }
            Assert.True(caught);
            Assert.True(thrown);
        }

        [Fact]
        public void TheReworkedHulkGrabsAFoeAndThrowsIt()
        {
            int grabs = Counter("Grabs"), throws = Counter("Throws");
            // The grab is one choice among several, so up to three fights are watched. Two archers: three, crowded at his side
            // as he forms, draw his smash first, and it fells them all.
            for (int fight = 0; fight < 3 && Counter("Throws") == throws; fight++)
                host.Battle(20f, new[] { Banner }, new[] { "Archer", "Archer" });
            Assert.True(Counter("Grabs") > grabs);
            Assert.True(Counter("Throws") > throws);
        }

        [Fact]
        public void AKnockedDownFormGetsUpAndFightsOn()
        {
            // A heavy blow as the form stands: its pelvis part is flung sideways faster than the knockdown impulse (26 m/s);
            // the fall, the get-up and the return to the fight are the form's own.
            int knockdowns = Counter("Knockdowns"), getUps = Counter("GetUps");
            Component brute = null;
            bool hit = false;
            var acts = new List<string>();
            Battle(8f, new[] { "Boxer", "Boxer", "Boxer" }, banner => { }, hulk =>
            {
                brute = brute ?? Host.Part(hulk, "HulkBrute");
                Rigidbody pelvis = brute == null ? null : (Rigidbody)Get(brute, "Body").GetType().GetProperty("Pelvis", Any).GetValue(Get(brute, "Body"));
                if (!hit && pelvis && !pelvis.isKinematic) { hit = true; pelvis.velocity = Vector3.right * 30f; }
                string act = brute == null ? null : Get(brute, "Act").ToString();
                if (act != null && acts.LastOrDefault() != act) acts.Add(act);
            });
            Assert.True(Counter("Knockdowns") > knockdowns);
            Assert.True(Counter("GetUps") > getUps);
            int down = acts.IndexOf("Knocked");
            Assert.Equal(new[] { "Knocked", "GettingUp", "Idle" }, acts.Skip(down).Take(3));
            Assert.Contains(acts.Skip(down + 3), a => a != "Idle" && a != "Approach");
        }
    }
}
