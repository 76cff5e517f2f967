// The invite window on the main menu: texts in the game's language, Join, the toggle, Close; and the rules it rests on.
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace Tests
{
    [Collection("host")]
    public sealed class DiscordTests
    {
        readonly Host host;
        public DiscordTests(Host host) { this.host = host; }

        /// <summary>
        /// Passing true makes a wrong type name throw at once instead of returning null.
        /// </summary>
        static Type Plugin(string name) { return Type.GetType(name + ", MarvelPrototype", true); }
        static object Call(string type, string method, params object[] args) { return Plugin(type).GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, args); }
        /// <summary>
        /// Inactive children are searched too, and First throws when no text has that name.
        /// </summary>
        static string Text(GameObject window, string name) { return window.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true).First(t => t.name == name).text; }

        [Fact]
        public void OpeningFromSettingsShowsTheWindowInTheGamesLanguageAndItsButtonsWork()
        {
            Localizer.SetLanguage(Localizer.Locale.LANG_FR);
            GameHost.MainMenu();
            // openNow is a static config entry. Setting it true asks for the window, and the
            // plugin must set it back to false within 0.2 s.
            var openNow = (ConfigEntry<bool>)Plugin("MarvelPrototype.DiscordInvite").GetField("openNow", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            openNow.Value = true;
            Engine.Run(0.2f);
            Assert.False(openNow.Value);
            // Single fails if the window is missing or was built twice.
            GameObject window = Engine.Roots().Single(g => g.name == "Marvel Prototype Discord invite");
            Assert.Equal("Marvel Prototype — Rejoins notre Discord", Text(window, "Title"));
            // The buttons are clicked by their French labels: the toggle first, then Join.
            Example.Program.Click("Ne plus afficher");
            Example.Program.Click("Rejoindre Discord");
            Assert.Contains("OpenURL https://discord.gg/ExampleInvite", host.Log.ToString());
            Localizer.SetLanguage(Localizer.Locale.LANG_EN_US);
            // Assert.False on a GameObject uses Unity's bool conversion, which is false once the
            // window is destroyed.
            Assert.False(window);
            Assert.Contains("DontShowAgain = true", host.Config("gallevia.marvelprototype"));
        }

        [Fact]
        public void OnlyHttpsDiscordInvitesAreValid()
        {
            Func<string, bool> valid = url => (bool)Call("MarvelPrototype.InviteStrings", "ValidUrl", url);
            // Surrounding spaces are trimmed and https is required. The short host accepts a
            // two-character code, while the invite path needs three. An extra path part or another
            // host fails.
            Assert.True(valid("https://discord.gg/ab"));
            Assert.True(valid(" https://discord.com/invite/abc "));
            Assert.False(valid("http://discord.gg/abc"));
            Assert.False(valid("https://discord.gg/a"));
            Assert.False(valid("https://discord.gg/abc/def"));
            Assert.False(valid("https://discord.com/invite/ab"));
            Assert.False(valid("https://example.com/invite/abcdef"));
            Assert.False(valid(""));
        }

        [Fact]
        public void ALanguageWithoutTextsFallsBackToEnglish()
        {
            object english = Plugin("MarvelPrototype.InviteStrings").GetField("English", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            // Assert.Same compares references. An unknown locale or null gives the English
            // instance itself, while German gives its own.
            Assert.Same(english, Call("MarvelPrototype.InviteStrings", "For", "LANG_KO"));
            Assert.Same(english, Call("MarvelPrototype.InviteStrings", "For", new object[] { null }));
            Assert.NotSame(english, Call("MarvelPrototype.InviteStrings", "For", "LANG_DE"));
        }
    }
}
