/*
 * Registers five custom villain units in the Marvel faction once the launcher, world and faction
 * are ready, then keeps live units outfitted during play. Update retries Initialize at most once
 * per second until it finishes or throws. After that, every 0.3 seconds it walks the tracked
 * units: it runs GoblinSetup on the five custom blueprints and adds the eye and Hulk components to
 * them and to any snapshotted Marvel blueprint. Initialize fills the static blueprint fields that
 * Ours compares against, so no unit matches before it has run. Cleanup clears live effect objects
 * when a battle ends and when the plugin unloads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MarvelPrototype.GreenGoblin
{
    [BepInPlugin(GUID, "Marvel Prototype: Spider-Man Villains", "3.0.0")]
    [BepInDependency("gallevia.marvelprototype", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("myname.myfirstmod", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class GoblinPlugin : BaseUnityPlugin
    {
        internal const string GUID = "gallevia.marvelprototype.greengoblin";
        internal const string UnitName = "Green Goblin / Norman Osborn";
        internal static GoblinPlugin Instance;
        /// <summary>
        /// Each field holds the wrapper's internalObject, captured in Initialize. Each stays null
        /// until then, and Ours compares units against them by reference.
        /// </summary>
        internal static object Blueprint, OckBlueprint, RhinoBlueprint, ScorpionBlueprint, MysterioBlueprint;
        internal const string ScorpionName = "Scorpion / Mac Gargan";
        internal const string MysterioName = "Mysterio / Quentin Beck";
        internal const string OckName = "Doctor Octopus / Otto Octavius";
        internal const string RhinoName = "Rhino / Aleksei Sytsevich";
        /// <summary>
        /// Marvel faction blueprints that receive the shared eye and Hulk components in Update,
        /// alongside the five custom blueprints.
        /// </summary>
        internal static readonly HashSet<object> MarvelBlueprints = new HashSet<object>();
        /// <summary>
        /// Holds the keys already warned about. WarnOnce logs only when its key is added for the
        /// first time.
        /// </summary>
        private static readonly HashSet<string> warned = new HashSet<string>();
        private Harmony harmony;
        /// <summary>
        /// failed stops Update for good after an initialization exception. wasBattle holds the
        /// previous frame's battle state, so the end of a battle is seen as a change from true to
        /// false.
        /// </summary>
        private bool initialized, failed, wasBattle;
        /// <summary>
        /// Next unscaled times at which initialization may be retried and units rescanned.
        /// </summary>
        private float retry, scan;
        /// <summary>
        /// Counts every message sent through Error, even when no Instance is left to log it.
        /// </summary>
        internal static int Errors;

        /// <summary>
        /// Binds every rule set to the plugin config before any unit is built, so Initialize reads
        /// the configured health, size and cost values.
        /// </summary>
        void Awake()
        {
            Instance = this;
            GoblinRules.Bind(Config);
            OckRules.Bind(Config);
            RhinoRules.Bind(Config);
            ScorpionRules.Bind(Config);
            MysterioRules.Bind(Config);
            HulkFormRules.Bind(Config);
            GalactusPrice.Bind(Config);
            Logger.LogInfo("Green Goblin 1.0.0 loaded for MarvelPrototype. HP=" + GoblinRules.Health +
                " glider=" + GoblinRules.GliderHealth + " cost=" + GoblinRules.Cost);
        }

        void Update()
        {
            if (failed) return;
            if (!initialized)
            {
                // Unscaled time keeps the one-second retry throttle running while the game is
                // paused or slowed.
                if (Time.unscaledTime < retry) return;
                retry = Time.unscaledTime + 1f;
                // An early return inside Initialize leaves initialized false, so the next retry
                // tries again. Only an exception sets failed and ends all further work.
                try { Initialize(); }
                catch (Exception e)
                {
                    Logger.LogError("Green Goblin initialization failed: " + e);
                    failed = true;
                }
                return;
            }
            GoblinWorld.Refresh(false);
            bool battle = GoblinWorld.InBattle;
            if (Time.unscaledTime >= scan)
            {
                // Rescans about three times a second rather than every frame. Units are revisited
                // on every scan, and GoblinSetup's attempted flag keeps those repeats from
                // rebuilding anything.
                scan = Time.unscaledTime + 0.30f;
                foreach (GUnit u in GoblinWorld.Units)
                {
                    object bp = u.Blueprint;
                    if (Ours(bp)) GoblinSetup.Ensure(u);
                    // Only the five custom blueprints get GoblinSetup. Any Marvel faction
                    // blueprint also gets the eye and Hulk components.
                    if (bp != null && (MarvelBlueprints.Contains(bp) || Ours(bp)))
                    {
                        MarvelEyes.Ensure(u);
                        HulkRework.Ensure(u);
                    }
                }
            }
            // Runs Cleanup once, on the frame a battle ends: for example, battle was true last
            // frame and is false now.
            if (!battle && wasBattle) Cleanup("battle ended");
            wasBattle = battle;
            // Outside battle, ownerless or wrecked gliders are destroyed every frame. ToArray
            // copies All first, so changes to it during the loop do not break the enumeration.
            if (!battle)
                foreach (GoblinGlider g in GoblinGlider.All.ToArray())
                    if (g && (!g.Owner || g.State == GliderState.Wrecked)) Destroy(g.gameObject);
        }

        /// <summary>
        /// Every early return comes before the first NewUnit call, so a retry never adds a unit
        /// twice. A missing template or blueprint throws instead, which Update turns into a
        /// permanent failure. Each unit is cloned from the "Boxer" template and given its stats.
        /// Then its blueprint's props are emptied and its random size range is pinned to exactly 1,
        /// so every instance spawns at the same scale.
        /// </summary>
        void Initialize()
        {
            if (!GoblinWorld.Ready()) return;
            object launcher = R.Get(R.Type("MarvelPrototype.Launcher"), "Instance");
            // The launcher must exist and report initialized. A missing flag reads as false, which
            // means wait and retry.
            if (launcher == null || !R.Get<bool>(launcher, "initialized", false)) return;
            System.Type mod = R.Type("ModdingForDummies.TABSSimp.Mod");
            if (mod == null) throw new InvalidOperationException("ModdingForDummies TABSSimp.Mod not found.");
            object faction = Faction(mod);
            if (faction == null) { WarnOnce("faction", "Marvel faction not found yet; retrying."); return; }
            object unit = R.Call(faction, "NewUnit", UnitName, "Boxer");
            if (unit == null) throw new InvalidOperationException("MFD Boxer template was not found.");
            R.Set(unit, "Health", GoblinRules.Health);
            R.Set(unit, "Speed", GoblinRules.Speed);
            R.Set(unit, "Mass", GoblinRules.Mass);
            R.Set(unit, "Size", GoblinRules.Size);
            R.Set(unit, "Cost", GoblinRules.Cost);
            R.Set(unit, "Balance", 1.25f);
            // Update compares u.Blueprint with this object, so it must be the internal blueprint
            // and not the wrapper returned by NewUnit.
            Blueprint = R.Get(unit, "internalObject");
            if (Blueprint == null) throw new InvalidOperationException("MFD unit blueprint missing.");
            // The costume is fully procedural. Keep the TABS blueprint
            // transparent/empty so its original props do not show.
            R.Set(Blueprint, "m_props", new GameObject[0]);
            R.Set(Blueprint, "minSizeRandom", 1f);
            R.Set(Blueprint, "maxSizeRandom", 1f);
            // A missing or failing icon only logs a warning and does not stop registration. R.Set
            // returning false is treated as no setter being available.
            try { if (!R.Set(unit, "Icon", GoblinAssets.Icon())) WarnOnce("icon", "Menu icon setter unavailable."); }
            catch (Exception e) { WarnOnce("icon", "Menu icon could not be applied: " + e.GetBaseException().Message); }
            Describe(Blueprint);

            // ---- Doctor Octopus ----
            object ock = R.Call(faction, "NewUnit", OckName, "Boxer");
            if (ock == null) throw new InvalidOperationException("MFD Boxer template missing for Doctor Octopus.");
            R.Set(ock, "Health", OckRules.Health);
            R.Set(ock, "Speed", 1.0f);
            R.Set(ock, "Mass", 1.3f);
            R.Set(ock, "Size", OckRules.Size);
            R.Set(ock, "Cost", OckRules.Cost);
            R.Set(ock, "Balance", 1.3f);
            OckBlueprint = R.Get(ock, "internalObject");
            if (OckBlueprint == null) throw new InvalidOperationException("Doctor Octopus blueprint missing.");
            R.Set(OckBlueprint, "m_props", new GameObject[0]);
            R.Set(OckBlueprint, "minSizeRandom", 1f);
            R.Set(OckBlueprint, "maxSizeRandom", 1f);
            try { R.Set(ock, "Icon", GoblinAssets.Icon("OckIcon.png")); }
            catch (Exception e) { WarnOnce("ockicon", "Doc Ock icon: " + e.GetBaseException().Message); }

            // ---- Rhino ----
            object rh = R.Call(faction, "NewUnit", RhinoName, "Boxer");
            if (rh == null) throw new InvalidOperationException("MFD Boxer template missing for Rhino.");
            R.Set(rh, "Health", RhinoRules.Health);
            R.Set(rh, "Speed", 1f);
            R.Set(rh, "Mass", 2.2f);
            R.Set(rh, "Size", RhinoRules.Size);
            R.Set(rh, "Cost", RhinoRules.Cost);
            R.Set(rh, "Balance", 2f);
            RhinoBlueprint = R.Get(rh, "internalObject");
            if (RhinoBlueprint == null) throw new InvalidOperationException("Rhino blueprint missing.");
            R.Set(RhinoBlueprint, "m_props", new GameObject[0]);
            R.Set(RhinoBlueprint, "minSizeRandom", 1f);
            R.Set(RhinoBlueprint, "maxSizeRandom", 1f);
            try { R.Set(rh, "Icon", GoblinAssets.Icon("RhinoIcon.png")); }
            catch (Exception e) { WarnOnce("rhinoicon", "Rhino icon: " + e.GetBaseException().Message); }

            // Register every unit of the Marvel faction for the shared eye system.
            IEnumerable all = R.Get(R.Get(faction, "internalObject"), "Units") as IEnumerable;
            // Null entries are skipped, and the set ignores duplicates.
            if (all != null) foreach (object bp in all) if (bp != null) MarvelBlueprints.Add(bp);

            // ---- Scorpion ----
            object scor = R.Call(faction, "NewUnit", ScorpionName, "Boxer");
            if (scor == null) throw new InvalidOperationException("MFD Boxer template missing for Scorpion.");
            R.Set(scor, "Health", ScorpionRules.Health);
            R.Set(scor, "Speed", 1.2f);
            R.Set(scor, "Mass", 1.3f);
            R.Set(scor, "Size", ScorpionRules.Size);
            R.Set(scor, "Cost", ScorpionRules.Cost);
            R.Set(scor, "Balance", 1.4f);
            ScorpionBlueprint = R.Get(scor, "internalObject");
            if (ScorpionBlueprint == null) throw new InvalidOperationException("Scorpion blueprint missing.");
            R.Set(ScorpionBlueprint, "m_props", new GameObject[0]);
            R.Set(ScorpionBlueprint, "minSizeRandom", 1f);
            R.Set(ScorpionBlueprint, "maxSizeRandom", 1f);
            try { R.Set(scor, "Icon", GoblinAssets.Icon("ScorpionIcon.png")); }
            catch (Exception e) { WarnOnce("scorpionicon", "Scorpion icon: " + e.GetBaseException().Message); }

            // ---- Mysterio ----
            object myst = R.Call(faction, "NewUnit", MysterioName, "Boxer");
            if (myst == null) throw new InvalidOperationException("MFD Boxer template missing for Mysterio.");
            R.Set(myst, "Health", MysterioRules.Health);
            R.Set(myst, "Speed", 1.0f);
            R.Set(myst, "Mass", 1.0f);
            R.Set(myst, "Size", MysterioRules.Size);
            R.Set(myst, "Cost", MysterioRules.Cost);
            R.Set(myst, "Balance", 1.2f);
            MysterioBlueprint = R.Get(myst, "internalObject");
            if (MysterioBlueprint == null) throw new InvalidOperationException("Mysterio blueprint missing.");
            R.Set(MysterioBlueprint, "m_props", new GameObject[0]);
            R.Set(MysterioBlueprint, "minSizeRandom", 1f);
            R.Set(MysterioBlueprint, "maxSizeRandom", 1f);
            try { R.Set(myst, "Icon", GoblinAssets.Icon("MysterioIcon.png")); }
            catch (Exception e) { WarnOnce("mysterioicon", "Mysterio icon: " + e.GetBaseException().Message); }

            // The price, then the Harmony hooks, are applied only after every unit exists.
            // initialized is set last, so if Install throws, Update marks the plugin failed
            // instead of running half set up.
            GalactusPrice.Apply(launcher);
            harmony = new Harmony(GUID);
            int hooks = GoblinHooks.Install(harmony);
            initialized = true;
            Logger.LogInfo("Marvel eyes: shared TABS eye system for " + MarvelBlueprints.Count + " Marvel faction units.");
            Logger.LogInfo("Green Goblin added to faction Marvel: HP=" + GoblinRules.Health + ", cost=" + GoblinRules.Cost + ", hooks=" + hooks + "/3. Assets embedded (glider, pumpkin bomb, costume, razor bat). Doctor Octopus added: HP=" + OckRules.Health + ", cost=" + OckRules.Cost + ".");
        }

        /// <summary>
        /// First asks Mod.GetFaction("Marvel") and accepts the result only if it wraps a non-null
        /// internalObject. Otherwise it scans ContentDatabase factions for one named "Marvel"
        /// (Entity.Name first, else the Unity object name) and wraps that raw entry in a ModFaction
        /// through any instance constructor, public or not. It returns null when nothing matches,
        /// which makes Initialize retry.
        /// </summary>
        private static object Faction(System.Type mod)
        {
            object f = null;
            try { f = R.Call(mod, "GetFaction", "Marvel"); }
            catch (Exception e) { WarnOnce("getfaction", "Mod.GetFaction failed: " + e.GetBaseException().Message); }
            if (f != null && R.Get(f, "internalObject") != null) return f;
            IEnumerable factions = R.Call(R.Call(R.Type("DM.ContentDatabase"), "Instance"), "GetAllFactions") as IEnumerable;
            if (factions == null) return null;
            foreach (object raw in factions)
            {
                object entity = R.Get(raw, "Entity");
                string name = R.Get<string>(entity, "Name", null) ?? ((raw as UnityEngine.Object) ? ((UnityEngine.Object)raw).name : null);
                if (name == "Marvel")
                {
                    System.Type wrapperType = R.Type("ModdingForDummies.TABSSimp.ModFaction");
                    return wrapperType == null ? null : Activator.CreateInstance(wrapperType,
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic |
                        System.Reflection.BindingFlags.Instance, null, new[] { raw }, null);
                }
            }
            return null;
        }

        /// <summary>
        /// Compares by reference with the five blueprint fields. It returns false for null, and
        /// before Initialize runs every field is null, so nothing matches.
        /// </summary>
        internal static bool Ours(object bp)
        {
            return bp != null && (bp == Blueprint || bp == OckBlueprint || bp == RhinoBlueprint || bp == ScorpionBlueprint || bp == MysterioBlueprint);
        }

        /// <summary>
        /// Logs the blueprint's Unity name, or "?" when it is not a Unity object, with its
        /// reflected health and cost fields.
        /// </summary>
        private void Describe(object bp)
        {
            Logger.LogInfo("Green Goblin blueprint: " + ((bp as UnityEngine.Object) ? ((UnityEngine.Object)bp).name : "?") +
                " health=" + R.Get(bp, "health") + " cost=" + R.Get(bp, "cost"));
        }

        /// <summary>
        /// Live effects are counted before clearing, so the log reports what was removed. For
        /// example, 3 goblin projectiles and 2 acid puddles give "projectiles=5". MysterioGiant is
        /// cleared but not counted. Nothing is logged when nothing was removed.
        /// </summary>
        internal static void Cleanup(string why)
        {
            int n = GoblinProjectile.Live.Count + AcidGlob.Live.Count + AcidPuddle.Live.Count + MysterioDrone.All.Count + MysterioDecoy.Live.Count + MysterioTrap.Live.Count + MysterioSmoke.Live.Count;
            GoblinProjectile.ClearAll(); AcidGlob.ClearAll(); AcidPuddle.ClearAll(); MysterioDrone.ClearAll(); MysterioDecoy.ClearAll(); MysterioTrap.ClearAll(); MysterioSmoke.ClearAll(); MysterioGiant.ClearAll();
            int wrecks = 0;
            foreach (GoblinGlider g in GoblinGlider.All.ToArray())
                if (g && (!g.Owner || g.State == GliderState.Wrecked)) { Destroy(g.gameObject); wrecks++; }
            if (n > 0 || wrecks > 0) GoblinPlugin.Log("Goblin cleanup (" + why + "): projectiles=" + n + " wrecks=" + wrecks);
        }

        /// <summary>
        /// Both helpers are silent once Instance is null after unload.
        /// </summary>
        internal static void Log(string s) { if (Instance) Instance.Logger.LogInfo(s); }
        internal static void Error(string s) { Errors++; if (Instance) Instance.Logger.LogError(s); }
        internal static void WarnOnce(string key, string s)
        { if (warned.Add(key) && Instance) Instance.Logger.LogWarning(s); }

        /// <summary>
        /// Cleanup runs first while Instance is still set, so its log line is written. Only this
        /// plugin's Harmony id is unpatched, then the shared caches are released and the world
        /// state is dropped, with Instance cleared last.
        /// </summary>
        void OnDestroy()
        {
            Cleanup("plugin unload");
            if (harmony != null) harmony.UnpatchAll(harmony.Id);
            GoblinVfx.Clear();
            MeshyRig.Release();
            GoblinAssets.Release();
            GoblinWorld.Forget();
            Instance = null;
        }
    }
}
