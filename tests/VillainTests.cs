// Plug-in 002 after 001: the five villains in the Marvel faction, the Galactus price fix, googly eyes.
using System.Linq;
using System.Text.RegularExpressions;
using DM;
using Landfall.TABS;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The "host" collection makes these tests share the injected Host and run one at a time, so
    /// all of them see the same loaded plug-in state.
    /// </summary>
    [Collection("host")]
    public sealed class VillainTests
    {
        readonly Host host;
        public VillainTests(Host host) { this.host = host; }

        [Fact]
        public void FiveVillainsJoinTheMarvelFactionAndGalactusIsRepriced()
        {
            Faction marvel = ContentDatabase.Instance().GetAllFactions().Single(f => f.Entity.Name == "Marvel");
            string[] villains = { "Green Goblin / Norman Osborn", "Doctor Octopus / Otto Octavius", "Rhino / Aleksei Sytsevich", "Scorpion / Mac Gargan", "Mysterio / Quentin Beck" };
            // The five villains must come right after the first thirteen Marvel units, in exactly
            // this order.
            Assert.Equal(villains, marvel.Units.Skip(13).Select(u => u.Entity.Name));
            Assert.All(marvel.Units.Skip(13), u => Assert.NotNull(u.Entity.SpriteIcon));
            // The pattern needs a "Cost = 65535" line inside the [Galactus] section, with no other
            // '[' section header before it.
            Assert.Matches(new Regex(@"\[Galactus\][^\[]*\nCost = 65535"), host.Config("gallevia.marvelprototype"));
            Assert.Equal(65535, GameHost.Find("Galactus / Devourer of Worlds").cost);
            Assert.Contains("Galactus price: migrated 100000 -> 65535", host.Log.ToString());
        }

        [Fact]
        public void PlacedVillainIsOutfittedAndMarvelUnitsGetEyesThatCrossWhenTheyDie()
        {
            // The returned list holds the first team's units and then the second team's, so
            // units[0] is Black Widow and units[1] is the Green Goblin.
            var units = host.Battle(20f, new[] { "Black Widow / Natasha Romanoff" }, new[] { "Green Goblin / Norman Osborn", "Spider-Man" });
            Assert.NotNull(Host.Part(units[1], "GoblinSetup"));
            Assert.All(units, u => Assert.NotNull(Host.Part(u, "MarvelEyes")));
            Assert.True(units[0].dead);
            // The eyes are found among the root objects by a name built from the dead unit's
            // instance id, so exactly one such root must exist.
            UnityEngine.GameObject eyes = UnityEngine.Engine.Roots().Single(g => g.name == "Marvel_Eyes_" + units[0].GetInstanceID());
            Assert.Contains(eyes.GetComponentsInChildren<GooglyEye>(true), e => e.currentEyeState == GooglyEye.EyeState.Dead && e.gameObject.activeSelf);
        }
    }
}
