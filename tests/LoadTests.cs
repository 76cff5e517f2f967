// Loading: the loader starts Launcher, which writes its settings file and registers the Marvel faction.
using System.Linq;
using DM;
using Landfall.TABS;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Joins the "host" collection, so these tests share one loaded game host and its single log,
    /// and xUnit does not run them in parallel with other tests in that collection.
    /// </summary>
    [Collection("host")]
    public sealed class LoadTests
    {
        readonly Host host;
        public LoadTests(Host host) { this.host = host; }

        [Fact]
        public void ConfigFileHoldsTheDefaultsAndTheUsersValueIsUsed()
        {
            // The settings file is read back as raw text, so these checks are substring matches
            // that depend on the exact "key = value" spacing.
            string cfg = host.Config("gallevia.marvelprototype");
            Assert.Contains("Quality = High", cfg);
            Assert.Contains("MovementSpeed = 1.65", cfg);
            Assert.Contains("Health = 1400", cfg);
            // Ties the Health value in the file to the live unit's health, not only to the file's
            // text.
            Assert.Equal(1400f, GameHost.Find("Spider-Man").health);
            Assert.Contains("Marvel Prototype 2.5.0 loaded", host.Log.ToString());
        }

        [Fact]
        public void MarvelFactionHoldsThirteenHeroesWithIconsAndTheHiddenSummons()
        {
            // The list is built once so that both Single lookups search the same factions; Single
            // fails the test if a name is missing or appears twice.
            var factions = ContentDatabase.Instance().GetAllFactions().ToList();
            Faction marvel = factions.Single(f => f.Entity.Name == "Marvel");
            Assert.True(marvel.m_displayFaction);
            string[] heroes = { "Spider-Man", "Captain America", "Hawkeye / Clint Barton", "Bruce Banner / Hulk", "Tony Stark / Iron Man", "Thor",
                "Black Widow / Natasha Romanoff", "Loki", "Maestro / Raid Boss", "Wolverine / Logan", "Venom / Eddie Brock",
                "Doctor Strange / Stephen Strange", "Galactus / Devourer of Worlds" };
            // Only the first 13 units are checked by name and order, but every unit must still
            // have an icon.
            Assert.Equal(heroes, marvel.Units.Take(13).Select(u => u.Entity.Name));
            Assert.All(marvel.Units, u => Assert.NotNull(u.Entity.SpriteIcon));
            Assert.NotNull(marvel.Entity.SpriteIcon);
            Faction summons = factions.Single(f => f.Entity.Name == "Marvel Internal Summons");
            // The summons faction is registered like the main one but is not flagged for display.
            Assert.False(summons.m_displayFaction);
            Assert.Contains(summons.Units, u => u.Entity.Name == "Chitauri Soldier (summon)");
            // The log is shared by every test on the host, so this line may come from loading
            // rather than from this test.
            Assert.Contains("status hooks=3/3", host.Log.ToString());
        }
    }
}
