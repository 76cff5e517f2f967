// Stand-in for the game's state and scenes: ServiceLocator, GameStateManager (main menu, placement, battle; the battle
// ends when one team has no living unit), TeamSystem's win-condition lists in an ECS-style World, GameObjectEntity,
// TABSSceneManager, MainMenuButtons and Localizer; GameHost is the host's side (boot, menu, battle map, placement).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.GameState;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class ServiceLocator
{
    static readonly Dictionary<Type, object> services = new Dictionary<Type, object>();
    public static T GetService<T>() { return services.TryGetValue(typeof(T), out object s) ? (T)s : default(T); }
    public static void RegisterService<T>(T service) { services[typeof(T)] = service; }
}

namespace Landfall.TABS.GameState
{
    public enum GameState { PlacementState = 0, BattleState = 1, MainMenuState = 2 }

    public class GameStateManager : MonoBehaviour
    {
        public GameState GameState { get; private set; } = GameState.MainMenuState;
        public Team? Winner { get; private set; }
        public static bool InBattle { get { var m = ServiceLocator.GetService<GameStateManager>(); return m != null && m.GameState == GameState.BattleState; } }

        public void EnterMainMenuState() { GameState = GameState.MainMenuState; }
        public void EnterPlacementState() { GameState = GameState.PlacementState; Winner = null; }
        public void EnterBattleState() { GameState = GameState.BattleState; Winner = null; }

        // A battle is over when one team has no living unit left in the win-condition lists.
        void Update()
        {
            if (GameState != GameState.BattleState) return;
            bool red = TeamSystem.Instance.Living().Any(u => u.Team == Team.Red), blue = TeamSystem.Instance.Living().Any(u => u.Team == Team.Blue);
            if (red && blue) return;
            Winner = red ? Team.Red : blue ? (Team?)Team.Blue : null;
            GameState = GameState.PlacementState;
            Console.WriteLine("[Game] Battle over: " + (Winner.HasValue ? Winner + " wins" : "draw") + " at " + Time.time.ToString("0.00") + " s");
        }
    }
}

public class TeamSystem
{
    public static readonly TeamSystem Instance = new TeamSystem();
    public Dictionary<Team, List<Unit>> m_winConditionUnits = new Dictionary<Team, List<Unit>>();

    internal void Add(Unit unit)
    {
        if (!m_winConditionUnits.TryGetValue(unit.Team, out List<Unit> list)) m_winConditionUnits[unit.Team] = list = new List<Unit>();
        if (!list.Contains(unit)) list.Add(unit);
    }
    internal void Remove(Unit unit) { foreach (List<Unit> list in m_winConditionUnits.Values) list.Remove(unit); }
    public IEnumerable<Unit> Living() { return m_winConditionUnits.Values.SelectMany(l => l).Where(u => u && !u.dead && u.data && !u.data.Dead).ToArray(); }
}

namespace Unity.Entities
{
    public interface ISharedComponentData { }

    public class World
    {
        public static World Active { get; } = new World();
        /// <summary>
        /// Any type but TeamSystem gives null here, while Unity's World creates and returns the
        /// missing system.
        /// </summary>
        public T GetOrCreateSystem<T>() where T : class { return typeof(T) == typeof(TeamSystem) ? (T)(object)TeamSystem.Instance : null; }
    }

    public struct Entity { public int Index; }

    public class EntityManager
    {
        internal static readonly EntityManager Shared = new EntityManager();
        readonly Dictionary<int, object> data = new Dictionary<int, object>();
        /// <summary>
        /// One value is kept per entity whatever T is, and an entity with none stored gives
        /// default(T), where Unity keeps one value per component type and throws for a component
        /// the entity lacks.
        /// </summary>
        public T GetSharedComponentData<T>(Entity entity) where T : struct { return data.TryGetValue(entity.Index, out object v) ? (T)v : default(T); }
        public void SetSharedComponentData<T>(Entity entity, T value) where T : struct { data[entity.Index] = value; }
        public bool Exists(Entity entity) { return data.ContainsKey(entity.Index); }
    }

    public class GameObjectEntity : MonoBehaviour
    {
        public Entity Entity;
        public EntityManager EntityManager { get { return EntityManager.Shared; } }
        void Awake() { Entity = new Entity { Index = GetInstanceID() }; }
        void OnDestroy() { EntityManager.Shared.SetSharedComponentData(Entity, default(Landfall.TABS.ECS.Team)); }

        // The shared Team component follows the unit's team.
        internal static void Sync(Unit unit)
        {
            var e = unit ? unit.GetComponent<GameObjectEntity>() : null;
            if (e) EntityManager.Shared.SetSharedComponentData(e.Entity, new Landfall.TABS.ECS.Team { Value = (int)unit.Team });
        }
    }
}

namespace Landfall.TABS.ECS
{
    public struct Team : Unity.Entities.ISharedComponentData { public int Value; }
}

public static class TABSSceneManager
{
    public const string MainMenu = "MainMenu";
    public static bool IsInMainMenuScene() { return SceneManager.GetActiveScene().name == MainMenu; }
}

public class MainMenuButtons : MonoBehaviour { }

public static class Localizer
{
    public enum Locale { LANG_EN_US, LANG_RU, LANG_FR, LANG_IT, LANG_DE, LANG_ES, LANG_PT_BR, LANG_CH, LANG_JA, LANG_KO }
    static Locale m_locale;
    static readonly Dictionary<object, Action> callbacks = new Dictionary<object, Action>();
    static TMPro.TMP_FontAsset font;

    public static TMPro.TMP_FontAsset GetCurrentFont() { return font ?? (font = ScriptableObject.CreateInstance<TMPro.TMP_FontAsset>()); }
    public static void RegisterCallback(object owner, Action callback) { callbacks[owner] = callback; }
    public static void UnregisterCallback(object owner) { callbacks.Remove(owner); }

    // The game's language setting: changing it calls every registered callback.
    public static void SetLanguage(Locale locale)
    {
        m_locale = locale;
        foreach (Action a in callbacks.Values.ToArray()) a();
    }
}

// The host's side of the game: boot, the main menu, a battle map, placing units by display name, the battle.
public static class GameHost
{
    public static GameStateManager State { get { return ServiceLocator.GetService<GameStateManager>(); } }
    internal static GameObject EyePrefab;

    public static void Boot()
    {
        if (State != null) return;
        var manager = new GameObject("GameManager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        ServiceLocator.RegisterService(manager.AddComponent<GameStateManager>());
        manager.AddComponent<GooglyEyes>();
        EyePrefab = GooglyEye.Prefab();
        var camera = new GameObject("Main Camera") { tag = "MainCamera" };
        camera.AddComponent<Camera>();
        UnityEngine.Object.DontDestroyOnLoad(camera);
        var db = DM.ContentDatabase.Instance();
        var classic = ScriptableObject.CreateInstance<Faction>();
        classic.name = "Classic";
        classic.Entity.Name = "Classic";
        classic.Units = new[] { Template("Boxer", 100f, WeaponKind.Fists, 60f, 80), Template("Archer", 80f, WeaponKind.Bow, 60f, 140), Template("Ice Archer", 80f, WeaponKind.IceBow, 15f, 160) };
        foreach (UnitBlueprint u in classic.Units) db.AddUnit(u);
        db.AddFaction(classic);
    }

    static UnitBlueprint Template(string name, float health, WeaponKind weapons, float damage, int cost)
    {
        var bp = ScriptableObject.CreateInstance<UnitBlueprint>();
        bp.name = name;
        bp.Entity.Name = name;
        bp.health = health;
        bp.weapons = weapons;
        bp.weaponDamage = damage;
        bp.cost = cost;
        return bp;
    }

    public static void MainMenu()
    {
        SceneManager.LoadScene(TABSSceneManager.MainMenu);
        new GameObject("MainMenuButtons").AddComponent<MainMenuButtons>();
        State.EnterMainMenuState();
    }

    public static void EnterBattleMap(string map = "Simulation")
    {
        SceneManager.LoadScene(map);
        TeamSystem.Instance.m_winConditionUnits.Clear();
        var ground = new GameObject("Ground");
        var box = ground.AddComponent<BoxCollider>();
        box.size = new Vector3(400f, 1f, 400f);
        box.center = new Vector3(0f, -0.5f, 0f);
        State.EnterPlacementState();
    }

    public static UnitBlueprint Find(string displayName)
    {
        return DM.ContentDatabase.Instance().GetAllUnitBlueprints().FirstOrDefault(b => string.Equals(b.Entity.Name, displayName, StringComparison.OrdinalIgnoreCase));
    }

    // Places a unit as the player does: the longest Spawn overload, facing the other side.
    public static Unit Place(string displayName, Team team, Vector3 position)
    {
        UnitBlueprint bp = Find(displayName);
        if (bp == null) throw new ArgumentException("No unit named " + displayName);
        Quaternion facing = Quaternion.LookRotation(team == Team.Red ? Vector3.forward : Vector3.back);
        bp.Spawn(position, facing, team, out Unit unit);
        return unit;
    }

    public static void StartBattle() { State.EnterBattleState(); }
}
