/*
 * Shows an invite window at most once per launch, either automatically from the main menu or on
 * request through a settings entry. Bind must run first: it loads and migrates the settings, wires
 * the open request and attaches the poller, whose checks read those settings through
 * AutoShowAllowed. Closing the window stores the checkbox choice and clears the window reference.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace MarvelPrototype
{
    // The once-per-launch invite and its settings bindings.
    // The poller waits until the main menu has been active without interruption
    // for one and a half seconds before showing the invite.
    internal static class DiscordInvite
    {
        internal static ConfigEntry<string> Url;
        static ConfigEntry<bool> show, dontShow, openNow;
        static GameObject host;
        static DiscordInviteWindow window;
        static bool shownThisLaunch;
        static MethodInfo mainMenu;

        internal static void Bind(ConfigFile c, GameObject owner)
        {
            // Migrate the old default(s) to the current link so installs that
            // generated it earlier adopt the new destination once.
            Url = c.Bind("Discord", "InviteUrl", "https://discord.gg/ExampleInvite",
                "Discord invite link (https://discord.gg/... or https://discord.com/invite/...). " +
                "Empty or invalid: the window is not shown automatically and its join button is disabled.");
            // An empty value or one holding either older link is overwritten with the default and
            // saved at once, so the migration acts only while such a value is present.
            if (string.IsNullOrEmpty(Url.Value) ||
                Url.Value.Contains("OldInvite01") || Url.Value.Contains("OldInvite02"))
            {
                Url.Value = "https://discord.gg/ExampleInvite";
                c.Save();
            }
            show = c.Bind("Discord", "ShowOnStartup", true,
                "Show the small Discord invitation once per game launch when the main menu is ready.");
            dontShow = c.Bind("Discord", "DontShowAgain", false,
                "Set by the window's \"Don't show again\" checkbox. Kept across launches and mod updates.");
            openNow = c.Bind("Discord", "OpenInviteNow", false,
                "Mod settings entry: set to true (e.g. in a BepInEx configuration manager) to open the " +
                "invitation again right now; it resets itself to false.");
            // A true value opens the window and is reset to false straight away, so any change
            // event raised by that reset sees false and does nothing.
            openNow.SettingChanged += (s, e) => { if (openNow.Value) { openNow.Value = false; Open(true); } };
            host = owner;
            if (!owner.GetComponent<DiscordInvitePoller>())
                owner.AddComponent<DiscordInvitePoller>();
            // A true value left in the file from an earlier session is cleared without opening the
            // window.
            if (openNow.Value) openNow.Value = false;
        }

        internal static bool AutoShowAllowed
        {
            // show is null until Bind has run, which keeps the poller idle; an invalid link also
            // blocks the automatic window.
            get { return show != null && show.Value && !dontShow.Value && !shownThisLaunch && InviteStrings.ValidUrl(Url.Value); }
        }
        internal static void MarkShown() { shownThisLaunch = true; }

        internal static bool Open(bool manual)
        {
            // Only one window at a time; a request while one exists returns false.
            if (window) return false;
            try
            {
                window = DiscordInviteWindow.Create(Url != null ? Url.Value : "",
                    dontShow != null ? dontShow.Value : false);
                shownThisLaunch = true;
                Launcher.LogInfo("Discord invitation shown (" + (manual ? "opened from settings" : "main menu, once per launch") + ").");
                return true;
            }
            catch (Exception ex) { Launcher.LogError("Discord invitation window failed: " + ex); return false; }
        }

        internal static void Closed(bool dontShowAgain)
        {
            // The file is written only when the checkbox state actually differs from the stored
            // value.
            if (dontShow != null && dontShow.Value != dontShowAgain)
            { dontShow.Value = dontShowAgain; dontShow.ConfigFile.Save(); }
            window = null;
        }

        internal static bool IsOpen { get { return (bool)window; } }

        internal static bool InMainMenu()
        {
            if (mainMenu == null)
            {
                Type tSm = R.Type("TABSSceneManager");
                mainMenu = tSm != null ? tSm.GetMethod("IsInMainMenuScene", BindingFlags.Public | BindingFlags.Static) : null;
            }
            // Once found, the reflected method is cached; if it cannot be found or throws, the
            // game counts as not being in the main menu.
            try { return mainMenu != null && (bool)mainMenu.Invoke(null, null); }
            catch { return false; }
        }

        internal static bool InRealBattle() { return World.InBattle && !InMainMenu(); }
        internal static void Release() { if ((bool)window) window.Close(); window = null; }
    }

    public sealed class DiscordInvitePoller : MonoBehaviour
    {
        /// <summary>
        /// next is the unscaled time of the earliest next check; stableSince is when the menu was
        /// first seen active, or -1 while it is not.
        /// </summary>
        float next;
        float stableSince = -1f;
        Type menuType;

        void Update()
        {
            // The throttle only advances while automatic showing is allowed, so a checkbox or
            // launch flag that blocks it stops all further work.
            if (Time.unscaledTime < next || !DiscordInvite.AutoShowAllowed) return;
            next = Time.unscaledTime + 0.25f; // throttled

            // Leaving the menu or losing the menu object resets the wait, so the 1.5 seconds must
            // pass without interruption.
            if (!DiscordInvite.InMainMenu()) { stableSince = -1f; return; }
            if (menuType == null) menuType = R.Type("MainMenuButtons");
            if (menuType == null) return;
            var menu = UnityEngine.Object.FindObjectOfType(menuType) as Behaviour;
            if (!(menu && menu.isActiveAndEnabled)) { stableSince = -1f; return; }
            if (stableSince < 0f) stableSince = Time.unscaledTime;
            if (Time.unscaledTime - stableSince < 1.5f) return;

            // Marking first means a failed Open is not retried on every later check this launch.
            DiscordInvite.MarkShown();
            DiscordInvite.Open(false);
        }
    }
}
