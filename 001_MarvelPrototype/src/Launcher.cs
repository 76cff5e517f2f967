/*
 * A BepInEx plugin that reads its settings in Awake and pushes them into static fields, updating
 * them live where a change handler is attached. It then tries once per second to build its units
 * until the game's content is ready: one visible faction of hero blueprints, a hidden faction of
 * summon blueprints, and then the Harmony patches. After that it rescans the world's units every
 * 0.3 s and gives each unit whose blueprint matches one of its own a setup component. Every frame
 * it also flushes the spawn hook and resets per-battle state when a battle starts. OnDestroy
 * releases the shared static state and removes this instance's patches.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MarvelPrototype
{
    /// <summary>
    /// BepInEx loads this plugin only if the plugin named in the hard dependency below is present;
    /// Initialize later looks up a type by name and creates its factions through it.
    /// </summary>
    [BepInPlugin("gallevia.marvelprototype", "Marvel Prototype", Version)]
    [BepInDependency("myname.myfirstmod", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Launcher : BaseUnityPlugin
    {
        internal const string Version = "2.5.0";
        /// <summary>
        /// Set in Awake and cleared at the end of OnDestroy. The static helpers below go through it
        /// and do nothing while it is unset.
        /// </summary>
        internal static Launcher Instance;

        private ConfigEntry<bool> diagnostics;
        private ConfigEntry<EffectsQuality> effectsQuality;
        private object galactusBlueprint;
        private ConfigEntry<float> health;
        private ConfigEntry<float> speed;
        private ConfigEntry<int> cost;
        /// <summary>
        /// initialized and failed are the two exits of the retry loop in Update. initialized is set
        /// only as the last step of Initialize, and failed is set when Initialize throws. Once
        /// failed is true, nothing else runs for the rest of the plugin's life.
        /// </summary>
        private bool initialized;
        private bool failed;
        /// <summary>
        /// Unscaled-time deadlines. retry spaces Initialize attempts one second apart, and scan
        /// spaces unit scans 0.3 s apart.
        /// </summary>
        private float retry;
        private float scan;
        /// <summary>
        /// The battle flag as of the previous frame, used to detect the frame on which a battle
        /// begins.
        /// </summary>
        private bool inBattle;
        /// <summary>
        /// Each blueprint field stays null until Initialize reaches its unit. BuildAttachers and
        /// the IsHero/IsGalactus checks compare against these exact objects.
        /// </summary>
        private object blueprint;
        private object captainBlueprint;
        private object hawkeyeBlueprint;
        private object hulkBlueprint;
        private object starkBlueprint;
        private object thorBlueprint;
        private object widowBlueprint;
        private object lokiBlueprint;
        private object maestroBlueprint;
        private object wolverineBlueprint;
        private object venomBlueprint;
        private object strangeBlueprint;
        private ConfigEntry<float> wolverineRegenCombat;
        private ConfigEntry<float> wolverineRegenCalm;
        private ConfigEntry<float> wolverineRegenBerserk;
        private ConfigEntry<bool> venomVictimInfection;
        private Harmony harmony;
        /// <summary>
        /// Maps a blueprint object to the action that adds and attaches that hero's setup
        /// component. It is filled once, near the end of Initialize.
        /// </summary>
        private readonly Dictionary<object, Action<UnitRef>> attachers = new Dictionary<object, Action<UnitRef>>();
        /// <summary>
        /// Static, and never cleared in OnDestroy, so a key that has already warned stays silent
        /// while the process lives.
        /// </summary>
        private static readonly HashSet<string> Warned = new HashSet<string>();

        private void Awake()
        {
            Instance = this;
            // AcceptableValueRange clamps out-of-range values. Health, speed and cost are read
            // only once, when Initialize builds the blueprint, so changing them later has no
            // effect until the next load.
            health = Config.Bind("Balance", "Health", 1250f,
                new ConfigDescription("Spider-Man HP. Applied when the blueprint is created.", new AcceptableValueRange<float>(100f, 10000f)));
            speed = Config.Bind("Balance", "MovementSpeed", 1.65f,
                new ConfigDescription("Native TABS movement multiplier.", new AcceptableValueRange<float>(0.5f, 3f)));
            cost = Config.Bind("Balance", "Cost", 2400,
                new ConfigDescription("Placement cost.", new AcceptableValueRange<int>(100, 20000)));
            wolverineRegenCombat = Config.Bind("Wolverine", "RegenInCombat", 0.03f,
                new ConfigDescription("Fraction of max HP healed per second while fighting.",
                    new AcceptableValueRange<float>(0f, 0.2f)));
            wolverineRegenCalm = Config.Bind("Wolverine", "RegenOutOfCombat", 0.06f,
                new ConfigDescription("Fraction of max HP healed per second after 4 s without damage.",
                    new AcceptableValueRange<float>(0f, 0.3f)));
            wolverineRegenBerserk = Config.Bind("Wolverine", "RegenBerserk", 0.05f,
                new ConfigDescription("Fraction of max HP healed per second in Berserker Rage (HP below 30%).",
                    new AcceptableValueRange<float>(0f, 0.2f)));
            venomVictimInfection = Config.Bind("Venom", "VictimInfection", false,
                "Units killed by Venom rise as symbiote hosts on his team. " +
                "Last Host (symbiote passes to Venom's killer) always works.");
            // Read once, with no SettingChanged handler, so toggling this setting takes effect
            // only after a restart.
            SymbioteInfection.VictimInfection = venomVictimInfection.Value;
            // A stored value approximately equal to one of the listed numbers is rewritten to the
            // current default and saved. For example, a stored RegenInCombat of 0.008 becomes
            // 0.03. A user who picked one of those exact numbers on purpose is rewritten too.
            bool migrated = false;
            if (Mathf.Approximately(wolverineRegenCombat.Value, 0.008f))
            {
                wolverineRegenCombat.Value = 0.03f;
                migrated = true;
            }
            if (Mathf.Approximately(wolverineRegenCalm.Value, 0.025f))
            {
                wolverineRegenCalm.Value = 0.06f;
                migrated = true;
            }
            if (Mathf.Approximately(wolverineRegenBerserk.Value, 0.01f))
            {
                wolverineRegenBerserk.Value = 0.05f;
                migrated = true;
            }
            if (migrated)
            {
                Config.Save();
                Logger.LogInfo("Wolverine regeneration config migrated from the 2.0.0 defaults to " +
                               0.03f + "/" + 0.06f + "/" + 0.05f + " per second.");
            }

            // A single delegate copies all three rates to WolverineController, so a change to any
            // one setting republishes every rate. It runs once immediately, then again from each
            // SettingChanged handler.
            Action applyRegen = delegate
            {
                WolverineController.CfgCombat = wolverineRegenCombat.Value;
                WolverineController.CfgCalm = wolverineRegenCalm.Value;
                WolverineController.CfgBerserk = wolverineRegenBerserk.Value;
            };
            applyRegen();
            wolverineRegenCombat.SettingChanged += delegate { applyRegen(); };
            wolverineRegenCalm.SettingChanged += delegate { applyRegen(); };
            wolverineRegenBerserk.SettingChanged += delegate { applyRegen(); };
            diagnostics = Config.Bind("Diagnostics", "Verbose", false,
                "Write detailed diagnostic lines (Wolverine regeneration start/stop with HP before/after, " +
                "Galactus actions). Off: only rare summary lines.");
            // Verbose logging and effects quality work the same way: read now, then kept in sync
            // by their change handlers.
            Diag.Verbose = diagnostics.Value;
            diagnostics.SettingChanged += delegate { Diag.Verbose = diagnostics.Value; };
            effectsQuality = Config.Bind("Effects", "Quality", EffectsQuality.High,
                "Visual effect budget. Low/Medium cap simultaneous particles, fragments and native VFX; " +
                "abilities, damage and hit detection are identical on every level.");
            MarvelVfx.Quality = effectsQuality.Value;
            effectsQuality.SettingChanged += delegate { MarvelVfx.Quality = effectsQuality.Value; };

            // The galactus settings are bound here, before Initialize runs, because Initialize
            // reads GalactusConfig.Health and GalactusConfig.Cost.
            GalactusConfig.Bind(Config);

            DiscordInvite.Bind(Config, gameObject);

            Logger.LogInfo("Marvel Prototype " + Version +
                           " loaded. Unity=" + Application.unityVersion + ". " +
                           "Per-unit model/combat status follows after placement.");
        }

        private void Update()
        {
            // After a failed initialization, Update does nothing at all, including the spawn flush
            // and the scans.
            if (failed) return;
            if (!initialized)
            {
                // unscaledTime keeps the retry clock running even when the game's time scale is
                // zero. Each early return inside Initialize leaves initialized false, so another
                // attempt follows one second later.
                if (Time.unscaledTime < retry) return;
                retry = Time.unscaledTime + 1f;
                try { Initialize(); }
                catch (Exception ex)
                {
                    // Any exception ends all further attempts, because failed is latched. This
                    // includes the InvalidOperationExceptions that Initialize throws for missing
                    // templates or blueprints.
                    Logger.LogError("Initialization failed: " + ex);
                    failed = true;
                }
                return;
            }
            MarvelSpawnHook.Flush();
            // Each battle starts without the last one's deaths and kill credits.
            bool battle = World.InBattle;
            // ResetBattle fires only on a false-to-true change of InBattle. It runs once per
            // battle, not on every battle frame.
            if (battle && !inBattle) MarvelHooks.ResetBattle();
            inBattle = battle;
            // The battle check above runs every frame, but the world refresh and attach pass below
            // run at most once every 0.3 unscaled seconds.
            if (Time.unscaledTime < scan) return;
            scan = Time.unscaledTime + 0.3f;
            World.Refresh();
            NativeTabsAssets.Scan(false);
            // Every unit is offered to TryAttach on each scan, so a unit whose body parts were
            // missing last time gets attached once they appear.
            for (int i = 0; i < World.Units.Count; i++) TryAttach(World.Units[i]);
        }

        private void LateUpdate()
        {
            // A second flush each frame, after all Update calls, guarded the same way as in
            // Update.
            if (initialized && !failed) MarvelSpawnHook.Flush();
        }

        /// <summary>
        /// Ten of the heroes require all five parts; the captain, spider and galactus entries
        /// require only Main, Head and Torso.
        /// </summary>
        private static bool Hands(UnitRef u)
        {
            return u.Main && u.Head && u.Torso && u.LeftHand && u.RightHand;
        }

        /// <summary>
        /// Reuses an existing component of type T, so the repeated scans never stack duplicate
        /// components on one unit. Attach is still called on every match.
        /// </summary>
        private static T Ensure<T>(UnitRef u) where T : Component
        {
            T existing = u.Unit.GetComponent<T>();
            return existing ? existing : u.Unit.gameObject.AddComponent<T>();
        }

        private void BuildAttachers()
        {
            // Cleared first so that a rebuild does not keep entries from a previous blueprint set.
            attachers.Clear();
            // map skips null blueprints, so a hero whose blueprint was never created gets no entry
            // and its units are left alone.
            Action<object, Action<UnitRef>> map = delegate (object bp, Action<UnitRef> fn)
            {
                if (bp != null) attachers[bp] = fn;
            };
            map(strangeBlueprint, delegate (UnitRef u)
            {
                if (Hands(u)) Ensure<StrangeSetup>(u).Attach(u);
            });
            map(venomBlueprint, delegate (UnitRef u)
            {
                if (Hands(u)) Ensure<VenomSetup>(u).Attach(u);
            });
            map(wolverineBlueprint, delegate (UnitRef u)
            {
                if (Hands(u)) Ensure<WolverineSetup>(u).Attach(u);
            });
            map(maestroBlueprint, delegate (UnitRef u)
            {
                if (Hands(u)) Ensure<MaestroSetup>(u).Attach(u);
            });
            map(lokiBlueprint, delegate (UnitRef u)
            {
                if (Hands(u)) Ensure<LokiSetup>(u).Attach(u);
            });
            map(widowBlueprint, delegate (UnitRef u)
            {
                if (Hands(u)) Ensure<BlackWidowSetup>(u).Attach(u);
            });
            map(thorBlueprint, delegate (UnitRef u)
            {
                if (Hands(u)) Ensure<ThorSetup>(u).Attach(u);
            });
            map(starkBlueprint, delegate (UnitRef u)
            {
                if (Hands(u)) Ensure<StarkSetup>(u).Attach(u);
            });
            map(hulkBlueprint, delegate (UnitRef u)
            {
                if (Hands(u)) Ensure<HulkSetup>(u).Attach(u);
            });
            map(hawkeyeBlueprint, delegate (UnitRef u)
            {
                if (Hands(u)) Ensure<HawkeyeSetup>(u).Attach(u);
            });
            map(captainBlueprint, delegate (UnitRef u)
            {
                if (u.Main && u.Head && u.Torso) Ensure<CaptainSetup>(u).Attach(u);
            });
            map(blueprint, delegate (UnitRef u)
            {
                if (u.Main && u.Head && u.Torso) Ensure<SpiderSetup>(u).Attach(u);
            });
            map(galactusBlueprint, delegate (UnitRef u)
            {
                if (u.Main && u.Head && u.Torso) Ensure<GalactusSetup>(u).Attach(u);
            });
        }

        internal void TryAttach(UnitRef unit)
        {
            // Units that carry a LokiSummonedUnit or MaestroOwnedUnit component are skipped before
            // any blueprint lookup. Null or destroyed units are skipped too.
            if (unit == null || !unit.Unit || unit.Unit.GetComponent<LokiSummonedUnit>()
                || unit.Unit.GetComponent<MaestroOwnedUnit>()) return;
            object bp = R.Get(unit.Unit, "unitBlueprint");
            Action<UnitRef> fn;
            // The lookup uses the blueprint object read from the unit's unitBlueprint field. Any
            // other unit falls through without a match.
            if (bp != null && attachers.TryGetValue(bp, out fn)) fn(unit);
        }

        private void Initialize()
        {
            // Every early return before the visible faction exists is a quiet "not ready yet," and
            // Update retries after one second. The world, the content database, and non-empty
            // blueprint and faction lists must all be present.
            if (!World.Ready()) return;
            object db = R.Call(R.Type("DM.ContentDatabase"), "Instance");
            if (db == null) return;
            if (!R.Any(R.Call(db, "GetAllUnitBlueprints")) || !R.Any(R.Call(db, "GetAllFactions"))) return;
            // This forced scan runs on every attempt that gets this far, even if a later check
            // returns early.
            NativeTabsAssets.Scan(true);

            System.Type mod = R.Type("ModdingForDummies.TABSSimp.Mod");
            if (mod == null) return;
            // From here the failure rules change: a missing unit template or blueprint throws,
            // which makes Update set failed, rather than returning for a retry.
            object faction = R.Call(mod, "CreateFaction", "Marvel", null);
            if (faction == null) return;
            R.Set(faction, "Visible", true);
            MarvelMenuIcons.Assign(faction, "MarvelFactionIcon.png");
            object deploy = R.Call(faction, "NewUnit", "Spider-Man", "Boxer");
            if (deploy == null) throw new InvalidOperationException("MFD Boxer template was not found.");
            // Only this unit takes its health, speed and cost from config. The other heroes use
            // fixed numbers, and the galactus entry reads GalactusConfig.
            R.Set(deploy, "Health", health.Value);
            R.Set(deploy, "Speed", speed.Value);
            R.Set(deploy, "Mass", 1.15f);
            R.Set(deploy, "Size", 0.98f);
            R.Set(deploy, "Cost", cost.Value);
            R.Set(deploy, "Balance", 1.15f);
            // The object stored in the field comes from internalObject, not the deploy object
            // itself. That is the value TryAttach later compares against each unit's
            // unitBlueprint.
            blueprint = R.Get(deploy, "internalObject");
            if (blueprint == null) throw new InvalidOperationException("MFD unit blueprint missing.");
            // Each blueprint gets an empty m_props array and equal minSizeRandom and maxSizeRandom
            // values, here 1.
            R.Set(blueprint, "m_props", new GameObject[0]);
            R.Set(blueprint, "minSizeRandom", 1f);
            R.Set(blueprint, "maxSizeRandom", 1f);
            MarvelMenuIcons.Assign(deploy, "SpiderIcon.png");

            object captainDeploy = R.Call(faction, "NewUnit", "Captain America", "Boxer");
            if (captainDeploy == null) throw new InvalidOperationException("Captain MFD template missing.");
            R.Set(captainDeploy, "Health", 1100f);
            R.Set(captainDeploy, "Speed", 1.4f);
            R.Set(captainDeploy, "Mass", 1.45f);
            R.Set(captainDeploy, "Size", 1.06f);
            R.Set(captainDeploy, "Cost", 2300);
            R.Set(captainDeploy, "Balance", 1.35f);
            captainBlueprint = R.Get(captainDeploy, "internalObject");
            if (captainBlueprint == null) throw new InvalidOperationException("Captain blueprint missing.");
            R.Set(captainBlueprint, "m_props", new GameObject[0]);
            R.Set(captainBlueprint, "minSizeRandom", 1f);
            R.Set(captainBlueprint, "maxSizeRandom", 1f);
            MarvelMenuIcons.Assign(captainDeploy, "CaptainIcon.png");

            object hawkeyeDeploy = R.Call(faction, "NewUnit", "Hawkeye / Clint Barton", "Boxer");
            if (hawkeyeDeploy == null) throw new InvalidOperationException("Hawkeye MFD template missing.");
            R.Set(hawkeyeDeploy, "Health", 780f);
            R.Set(hawkeyeDeploy, "Speed", 1.35f);
            R.Set(hawkeyeDeploy, "Mass", 1.05f);
            R.Set(hawkeyeDeploy, "Size", 0.98f);
            R.Set(hawkeyeDeploy, "Cost", 2200);
            R.Set(hawkeyeDeploy, "Balance", 1.15f);
            hawkeyeBlueprint = R.Get(hawkeyeDeploy, "internalObject");
            if (hawkeyeBlueprint == null) throw new InvalidOperationException("Hawkeye blueprint missing.");
            R.Set(hawkeyeBlueprint, "m_props", new GameObject[0]);
            R.Set(hawkeyeBlueprint, "minSizeRandom", 1f);
            R.Set(hawkeyeBlueprint, "maxSizeRandom", 1f);
            MarvelMenuIcons.Assign(hawkeyeDeploy, "HawkeyeIcon.png");

            object hulkDeploy = R.Call(faction, "NewUnit", "Bruce Banner / Hulk", "Boxer");
            if (hulkDeploy == null) throw new InvalidOperationException("Banner MFD template missing.");
            // This entry has 190 HP and the second-highest cost of the fixed-price heroes, 6800,
            // behind Strange at 9500.
            R.Set(hulkDeploy, "Health", 190f);
            R.Set(hulkDeploy, "Speed", 1f);
            R.Set(hulkDeploy, "Mass", 1f);
            R.Set(hulkDeploy, "Size", 0.98f);
            R.Set(hulkDeploy, "Cost", 6800);
            R.Set(hulkDeploy, "Balance", 1f);
            hulkBlueprint = R.Get(hulkDeploy, "internalObject");
            if (hulkBlueprint == null) throw new InvalidOperationException("Banner blueprint missing.");
            R.Set(hulkBlueprint, "m_props", new GameObject[0]);
            R.Set(hulkBlueprint, "minSizeRandom", 1f);
            R.Set(hulkBlueprint, "maxSizeRandom", 1f);
            MarvelMenuIcons.Assign(hulkDeploy, "HulkIcon.png");

            object starkDeploy = R.Call(faction, "NewUnit", "Tony Stark / Iron Man", "Boxer");
            if (starkDeploy == null) throw new InvalidOperationException("Tony MFD template missing.");
            R.Set(starkDeploy, "Health", 450f);
            R.Set(starkDeploy, "Speed", 1.1f);
            R.Set(starkDeploy, "Mass", 1.4f);
            R.Set(starkDeploy, "Size", 0.98f);
            R.Set(starkDeploy, "Cost", 7600);
            R.Set(starkDeploy, "Balance", 1.25f);
            starkBlueprint = R.Get(starkDeploy, "internalObject");
            if (starkBlueprint == null) throw new InvalidOperationException("Tony blueprint missing.");
            R.Set(starkBlueprint, "m_props", new GameObject[0]);
            R.Set(starkBlueprint, "minSizeRandom", 1f);
            R.Set(starkBlueprint, "maxSizeRandom", 1f);
            MarvelMenuIcons.Assign(starkDeploy, "StarkIcon.png");

            object thorDeploy = R.Call(faction, "NewUnit", "Thor", "Boxer");
            if (thorDeploy == null) throw new InvalidOperationException("Thor MFD template missing.");
            R.Set(thorDeploy, "Health", 9200f);
            R.Set(thorDeploy, "Speed", 1.4f);
            R.Set(thorDeploy, "Mass", 4.2f);
            R.Set(thorDeploy, "Size", 1.22f);
            R.Set(thorDeploy, "Cost", 8200);
            R.Set(thorDeploy, "Balance", 1.45f);
            thorBlueprint = R.Get(thorDeploy, "internalObject");
            if (thorBlueprint == null) throw new InvalidOperationException("Thor blueprint missing.");
            R.Set(thorBlueprint, "m_props", new GameObject[0]);
            R.Set(thorBlueprint, "minSizeRandom", 1f);
            R.Set(thorBlueprint, "maxSizeRandom", 1f);
            MarvelMenuIcons.Assign(thorDeploy, "ThorIcon.png");

            object widowDeploy = R.Call(faction, "NewUnit", "Black Widow / Natasha Romanoff", "Boxer");
            if (widowDeploy == null) throw new InvalidOperationException("Black Widow MFD template missing.");
            R.Set(widowDeploy, "Health", 720f);
            R.Set(widowDeploy, "Speed", 1.55f);
            R.Set(widowDeploy, "Mass", 0.95f);
            R.Set(widowDeploy, "Size", 0.95f);
            R.Set(widowDeploy, "Cost", 2100);
            R.Set(widowDeploy, "Balance", 1.15f);
            widowBlueprint = R.Get(widowDeploy, "internalObject");
            if (widowBlueprint == null) throw new InvalidOperationException("Black Widow blueprint missing.");
            R.Set(widowBlueprint, "m_props", new GameObject[0]);
            R.Set(widowBlueprint, "minSizeRandom", 1f);
            R.Set(widowBlueprint, "maxSizeRandom", 1f);
            MarvelMenuIcons.Assign(widowDeploy, "BlackWidowIcon.png");
            object lokiDeploy = R.Call(faction, "NewUnit", "Loki", "Boxer");
            if (lokiDeploy == null) throw new InvalidOperationException("Loki MFD template missing");
            R.Set(lokiDeploy, "Health", 1850f);
            R.Set(lokiDeploy, "Speed", 1.28f);
            R.Set(lokiDeploy, "Mass", 1.25f);
            R.Set(lokiDeploy, "Size", 1.04f);
            R.Set(lokiDeploy, "Cost", 4200);
            R.Set(lokiDeploy, "Balance", 1.15f);
            lokiBlueprint = R.Get(lokiDeploy, "internalObject");
            if (lokiBlueprint == null) throw new InvalidOperationException("Loki blueprint missing");
            R.Set(lokiBlueprint, "m_props", new GameObject[0]);
            R.Set(lokiBlueprint, "minSizeRandom", 1f);
            R.Set(lokiBlueprint, "maxSizeRandom", 1f);
            // The loki blueprint is also handed to LokiNativeUnits, and the strange blueprint to
            // StrangeController further down.
            LokiNativeUnits.Blueprint = lokiBlueprint;
            MarvelMenuIcons.Assign(lokiDeploy, "LokiIcon.png");
            object maestroDeploy = R.Call(faction, "NewUnit", "Maestro / Raid Boss", "Boxer");
            if (maestroDeploy == null) throw new InvalidOperationException("Maestro MFD template missing");
            R.Set(maestroDeploy, "Health", 18500f);
            R.Set(maestroDeploy, "Speed", 1.1f);
            R.Set(maestroDeploy, "Mass", 16f);
            R.Set(maestroDeploy, "Size", 2.4f);
            R.Set(maestroDeploy, "Cost", 42000);
            R.Set(maestroDeploy, "Balance", 1.8f);
            maestroBlueprint = R.Get(maestroDeploy, "internalObject");
            if (maestroBlueprint == null) throw new InvalidOperationException("Maestro blueprint missing");
            R.Set(maestroBlueprint, "m_props", new GameObject[0]);
            // Unlike the other heroes, the maestro entry sets both random-size fields to 2.4, the
            // same value as its deploy Size.
            R.Set(maestroBlueprint, "minSizeRandom", 2.4f);
            R.Set(maestroBlueprint, "maxSizeRandom", 2.4f);
            MarvelMenuIcons.Assign(maestroDeploy, "MaestroIcon.png");

            object wolverineDeploy = R.Call(faction, "NewUnit", "Wolverine / Logan", "Boxer");
            if (wolverineDeploy == null) throw new InvalidOperationException("Wolverine MFD template missing");
            R.Set(wolverineDeploy, "Health", 2300f);
            R.Set(wolverineDeploy, "Speed", 1.25f);
            R.Set(wolverineDeploy, "Mass", 1.35f);
            R.Set(wolverineDeploy, "Size", 0.94f);
            R.Set(wolverineDeploy, "Cost", 3400);
            R.Set(wolverineDeploy, "Balance", 1.3f);
            wolverineBlueprint = R.Get(wolverineDeploy, "internalObject");
            if (wolverineBlueprint == null) throw new InvalidOperationException("Wolverine blueprint missing");
            R.Set(wolverineBlueprint, "m_props", new GameObject[0]);
            R.Set(wolverineBlueprint, "minSizeRandom", 1f);
            R.Set(wolverineBlueprint, "maxSizeRandom", 1f);
            MarvelMenuIcons.Assign(wolverineDeploy, "WolverineIcon.png");

            object venomDeploy = R.Call(faction, "NewUnit", "Venom / Eddie Brock", "Boxer");
            if (venomDeploy == null) throw new InvalidOperationException("Venom MFD template missing");
            R.Set(venomDeploy, "Health", 3800f);
            R.Set(venomDeploy, "Speed", 1.35f);
            R.Set(venomDeploy, "Mass", 1.8f);
            R.Set(venomDeploy, "Size", 1.1f);
            R.Set(venomDeploy, "Cost", 5600);
            R.Set(venomDeploy, "Balance", 1.5f);
            venomBlueprint = R.Get(venomDeploy, "internalObject");
            if (venomBlueprint == null) throw new InvalidOperationException("Venom blueprint missing");
            R.Set(venomBlueprint, "m_props", new GameObject[0]);
            R.Set(venomBlueprint, "minSizeRandom", 1f);
            R.Set(venomBlueprint, "maxSizeRandom", 1f);
            MarvelMenuIcons.Assign(venomDeploy, "VenomIcon.png");

            object strangeDeploy = R.Call(faction, "NewUnit", "Doctor Strange / Stephen Strange", "Boxer");
            if (strangeDeploy == null) throw new InvalidOperationException("Doctor Strange MFD template missing");
            R.Set(strangeDeploy, "Health", 1900f);
            R.Set(strangeDeploy, "Speed", 1.15f);
            R.Set(strangeDeploy, "Mass", 1f);
            R.Set(strangeDeploy, "Size", 1f);
            R.Set(strangeDeploy, "Cost", 9500);
            R.Set(strangeDeploy, "Balance", 1.2f);
            strangeBlueprint = R.Get(strangeDeploy, "internalObject");
            if (strangeBlueprint == null) throw new InvalidOperationException("Doctor Strange blueprint missing");
            R.Set(strangeBlueprint, "m_props", new GameObject[0]);
            R.Set(strangeBlueprint, "minSizeRandom", 1f);
            R.Set(strangeBlueprint, "maxSizeRandom", 1f);
            StrangeController.Blueprint = strangeBlueprint;
            MarvelMenuIcons.Assign(strangeDeploy, "StrangeIcon.png");

            object galactusDeploy = R.Call(faction, "NewUnit", "Galactus / Devourer of Worlds", "Boxer");
            if (galactusDeploy == null) throw new InvalidOperationException("Galactus MFD template missing");
            R.Set(galactusDeploy, "Health", GalactusConfig.Health);
            R.Set(galactusDeploy, "Speed", 1.0f);
            R.Set(galactusDeploy, "Mass", 4.0f);
            R.Set(galactusDeploy, "Size", 1.0f);
            R.Set(galactusDeploy, "Cost", GalactusConfig.Cost);
            R.Set(galactusDeploy, "Balance", 3.0f);
            galactusBlueprint = R.Get(galactusDeploy, "internalObject");
            if (galactusBlueprint == null) throw new InvalidOperationException("Galactus blueprint missing");
            R.Set(galactusBlueprint, "m_props", new GameObject[0]);
            R.Set(galactusBlueprint, "minSizeRandom", 1f);
            R.Set(galactusBlueprint, "maxSizeRandom", 1f);
            // Only this icon assignment is guarded. A failure here logs a warning and setup
            // continues, while an exception from any other icon aborts Initialize and sets failed.
            try
            {
                MarvelMenuIcons.Assign(galactusDeploy, "GalactusIcon.png");
            }
            catch (Exception iconEx)
            {
                Logger.LogWarning("Galactus icon skipped: " + iconEx.Message);
            }

            // A second faction, marked not visible, holds the blueprints for summoned units.
            object internalFaction = R.Call(mod, "CreateFaction", "Marvel Internal Summons", null);
            if (internalFaction == null) throw new InvalidOperationException("Native summon faction missing");
            R.Set(internalFaction, "Visible", false);
            object soldier = R.Call(internalFaction, "NewUnit", "Chitauri Soldier (summon)", "Boxer");
            if (soldier == null) throw new InvalidOperationException("Chitauri blueprint missing");
            R.Set(soldier, "Health", 180f);
            R.Set(soldier, "Cost", 100);
            R.Set(soldier, "Size", 1f);
            LokiNativeUnits.SoldierBlueprint = R.Get(soldier, "internalObject");
            R.Set(LokiNativeUnits.SoldierBlueprint, "m_props", new GameObject[0]);

            // One summon blueprint per MaestroTroop value. Health is chosen by the chain of
            // conditions: WarDog 380, GiantWarDog 6500, Minister 3000, any other value 550. Mass
            // is 1.4 for GiantWarDog and 1 otherwise, and cost is 0 for all of them.
            foreach (MaestroTroop troop in Enum.GetValues(typeof(MaestroTroop)))
            {
                object summon = R.Call(internalFaction, "NewUnit", "Maestro " + troop + " (summon)", "Boxer");
                if (summon == null) throw new InvalidOperationException("Maestro summon blueprint missing: " + troop);
                R.Set(summon, "Health",
                    troop == MaestroTroop.WarDog ? 380f
                    : troop == MaestroTroop.GiantWarDog ? 6500f
                    : troop == MaestroTroop.Minister ? 3000f
                    : 550f);
                R.Set(summon, "Size", 1f);
                R.Set(summon, "Mass", troop == MaestroTroop.GiantWarDog ? 1.4f : 1f);
                R.Set(summon, "Cost", 0);
                object bp = R.Get(summon, "internalObject");
                if (bp == null) throw new InvalidOperationException("Maestro summon internal blueprint missing");
                R.Set(bp, "m_props", new GameObject[0]);
                R.Set(bp, "minSizeRandom", 1f);
                R.Set(bp, "maxSizeRandom", 1f);
                // Stored by the enum's integer value, so MaestroNativeUnits.Blueprints must have a
                // slot for every MaestroTroop value.
                MaestroNativeUnits.Blueprints[(int)troop] = bp;
            }

            // This Harmony id is separate from the plugin GUID. UnpatchAll with this id in OnDestroy
            // removes only patches made through this instance.
            harmony = new Harmony("gallevia.marvelprototype.webstatuses");
            MarvelHooks.Install(harmony);
            SymbioteInfection.Ensure();
            MaestroNativeAnimation.Install(harmony);
            MaestroThroneGuard.Install(harmony);
            StatusHooks.Install(harmony);
            IronDeathHooks.Initialize(harmony);
            HulkDeathHooks.Initialize(harmony);
            IronManHooks.Initialize(harmony);
            LokiDamageHooks.Install(harmony);
            CaptainProjectileHooks.Initialize(harmony);
            HawkeyeSightHooks.Install(harmony);
            WidowSmoke.Install(harmony);
            // The interaction system is added to the plugin's own GameObject, so it is destroyed
            // along with the plugin.
            gameObject.AddComponent<MarvelCharacterInteractionSystem>();
            // BuildAttachers runs only after every blueprint field is set, because map drops null
            // entries. TryAttach is handed to the spawn hook before that hook is installed.
            BuildAttachers();
            MarvelSpawnHook.Attach = TryAttach;
            MarvelSpawnHook.Install(harmony);
            // Set last, so an exception anywhere above leaves the plugin uninitialized and latched
            // as failed.
            initialized = true;
            Logger.LogInfo("Spider-Man created: HP=" + health.Value +
                           ", cost=" + cost.Value +
                           ", status hooks=" + StatusHooks.Installed + "/3. Model assets embedded.");
        }

        /// <summary>
        /// Covers ten blueprint fields. The maestro, strange and galactus blueprints are not
        /// included, and galactus has its own check below.
        /// </summary>
        internal static bool IsHeroBlueprint(object bp)
        {
            Launcher l = Instance;
            return bp != null && l != null && (bp == l.blueprint
                || bp == l.captainBlueprint || bp == l.hawkeyeBlueprint
                || bp == l.hulkBlueprint || bp == l.starkBlueprint
                || bp == l.thorBlueprint || bp == l.widowBlueprint
                || bp == l.lokiBlueprint || bp == l.wolverineBlueprint
                || bp == l.venomBlueprint);
        }

        internal static void WarnOnce(string key, string message)
        {
            // The key is recorded even when there is no Instance, so a warning raised before Awake
            // or after OnDestroy is lost and never repeated.
            if (Warned.Add(key) && Instance) Instance.Logger.LogWarning(message);
        }

        internal static void LogInfo(string message)
        {
            // Messages are dropped while Instance is unset or destroyed.
            if (Instance) Instance.Logger.LogInfo(message);
        }

        internal static void LogError(string message)
        {
            if (Instance) Instance.Logger.LogError(message);
        }

        internal static bool IsGalactusBlueprint(object bp)
        {
            Launcher l = Instance;
            return bp != null && l != null && bp == l.galactusBlueprint;
        }

        private void OnDestroy()
        {
            // The release calls run before Instance is cleared. Harmony patches are removed only
            // if Initialize got far enough to create the instance.
            MarvelSpawnHook.Clear();
            GalactusFx.Dispose();
            GalactusAssets.Release();
            DiscordInvite.Release();
            SwingTwist.Clear();
            MarvelHooks.Clear();
            SymbioteInfection.Clear();
            MarvelVfx.Release();
            HeroProps.Release();
            HeroAudio.Release();
            MaestroThroneGuard.Clear();
            MaestroSummonRegistry.Clear();
            MaestroProjectile.Clear();
            MaestroAssets.Release();
            // UnpatchAll with this instance's own Id removes only the patches made through it.
            if (harmony != null) harmony.UnpatchAll(harmony.Id);
            IronDeathHooks.Clear();
            HulkDeathHooks.Clear();
            IronManHooks.Clear();
            ThorLightningSystem.Clear();
            ThorAssets.Release();
            StarkEffects.Release();
            StarkAssets.Release();
            HulkAudio.Release();
            HulkEffects.Release();
            HulkAssets.Release();
            CaptainProjectileHooks.Clear();
            HawkeyeAudio.Release();
            LokiSummonRegistry.Clear();
            NativeTabsAssets.Clear();
            LokiAssets.Release();
            BlackWidowAssets.Release();
            HawkeyeAssets.Release();
            WobblerCostumes.Release();
            MarvelMenuIcons.Release();
            Assets.Release();
            Instance = null;
        }
    }
}
