// Stand-in for the game's content: UnitBlueprint (both Spawn overloads build a unit: root with Unit and UnitAPI, a rig
// of named Rigidbody bones held by ConfigurableJoints, DataHandler, HealthHandler, WeaponHandler), Faction and the
// ContentDatabase with the templates the plug-ins clone.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Unity.Entities;
using UnityEngine;

namespace Landfall.TABS
{
    [Serializable]
    public class DatabaseEntity
    {
        public string Name;
        public Sprite SpriteIcon;
    }

    public struct UnitPoolInfo { public int index; }

    public enum WeaponKind { Fists, Bow, IceBow }

    public class UnitBlueprint : ScriptableObject
    {
        public DatabaseEntity Entity = new DatabaseEntity();
        public GameObject[] m_props = new GameObject[0];
        public GameObject[] objectsToSpawnAsChildren = new GameObject[0];
        public float minSizeRandom = 1f, maxSizeRandom = 1f;
        public float health = 100f, damageMultiplier = 1f, movementSpeedMultiplier = 1f, massMultiplier = 1f, sizeMultiplier = 1f, balanceMultiplier = 1f;
        public int cost = 100;
        public object TargetingComponent = "Closest";
        public WeaponKind weapons;
        public float weaponDamage = 60f;

        public int GetUnitCost(bool includeProps) { return cost; }

        public GameObject[] Spawn(Vector3 position, Quaternion rotation, Team team, float sizeMultiplier = 1f, UnitPoolInfo? poolInfo = null)
        {
            return Spawn(position, rotation, team, out Unit _, sizeMultiplier, poolInfo, false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public GameObject[] Spawn(Vector3 position, Quaternion rotation, Team team, out Unit unit, float sizeMultiplier = 1f, UnitPoolInfo? poolInfo = null, bool spawnProps = true)
        {
            float size = sizeMultiplier * this.sizeMultiplier * UnityEngine.Random.Range(minSizeRandom, maxSizeRandom);
            var root = new GameObject(Entity.Name ?? name);
            root.transform.SetPositionAndRotation(position, rotation);
            unit = Rig.Build(this, root, team, size);
            unit.InitializeUnit(this);
            var spawned = new List<GameObject> { root };
            if (spawnProps)
                foreach (GameObject child in objectsToSpawnAsChildren.Concat(m_props))
                    if (child) { GameObject copy = Instantiate(child, root.transform); spawned.Add(copy); }
            return spawned.ToArray();
        }
    }

    public class Faction : ScriptableObject
    {
        public DatabaseEntity Entity = new DatabaseEntity();
        public UnitBlueprint[] Units = new UnitBlueprint[0];
        public bool m_displayFaction = true;
    }

    // Builds a standing humanoid rig, 1.65 m from head to foot at size 1, facing the root's forward.
    static class Rig
    {
        struct Bone { public string Name, Parent; public Vector3 At, Size; public float Mass; }

        static readonly Bone[] Bones =
        {
            new Bone { Name = "M_Waist", At = new Vector3(0f, 0.95f, 0f), Size = new Vector3(0.32f, 0.2f, 0.2f), Mass = 2f },
            new Bone { Name = "M_Torso", Parent = "M_Waist", At = new Vector3(0f, 1.3f, 0f), Size = new Vector3(0.4f, 0.45f, 0.24f), Mass = 3f },
            new Bone { Name = "M_Head", Parent = "M_Torso", At = new Vector3(0f, 1.72f, 0f), Size = new Vector3(0.26f, 0.26f, 0.26f), Mass = 1f },
            new Bone { Name = "M_Arm_Left", Parent = "M_Torso", At = new Vector3(-0.27f, 1.36f, 0.05f), Size = new Vector3(0.1f, 0.3f, 0.1f), Mass = 0.5f },
            new Bone { Name = "M_Hand_Left", Parent = "M_Arm_Left", At = new Vector3(-0.22f, 1.3f, 0.3f), Size = new Vector3(0.1f, 0.1f, 0.3f), Mass = 0.5f },
            new Bone { Name = "M_Arm_Right", Parent = "M_Torso", At = new Vector3(0.27f, 1.36f, 0.05f), Size = new Vector3(0.1f, 0.3f, 0.1f), Mass = 0.5f },
            new Bone { Name = "M_Hand_Right", Parent = "M_Arm_Right", At = new Vector3(0.22f, 1.3f, 0.3f), Size = new Vector3(0.1f, 0.1f, 0.3f), Mass = 0.5f },
            new Bone { Name = "M_Leg_Left", Parent = "M_Waist", At = new Vector3(-0.11f, 0.52f, 0f), Size = new Vector3(0.14f, 0.66f, 0.14f), Mass = 1f },
            new Bone { Name = "M_Foot_Left", Parent = "M_Leg_Left", At = new Vector3(-0.11f, 0.08f, 0.04f), Size = new Vector3(0.11f, 0.16f, 0.24f), Mass = 0.5f },
            new Bone { Name = "M_Leg_Right", Parent = "M_Waist", At = new Vector3(0.11f, 0.52f, 0f), Size = new Vector3(0.14f, 0.66f, 0.14f), Mass = 1f },
            new Bone { Name = "M_Foot_Right", Parent = "M_Leg_Right", At = new Vector3(0.11f, 0.08f, 0.04f), Size = new Vector3(0.11f, 0.16f, 0.24f), Mass = 0.5f },
        };

        internal static Unit Build(UnitBlueprint bp, GameObject root, Team team, float size)
        {
            Transform rt = root.transform;
            var rig = new GameObject("Rig");
            rig.transform.SetParent(rt, false);
            var parts = new Dictionary<string, Rigidbody>();
            var colliders = new List<Collider>();
            foreach (Bone b in Bones)
            {
                var g = new GameObject(b.Name);
                g.transform.SetParent(rig.transform, false);
                g.transform.localPosition = b.At * size;
                var body = g.AddComponent<Rigidbody>();
                body.mass = b.Mass * bp.massMultiplier * size;
                var box = g.AddComponent<BoxCollider>();
                box.size = b.Size * size;
                colliders.Add(box);
                parts[b.Name] = body;
                if (b.Parent == null) continue;
                var joint = g.AddComponent<ConfigurableJoint>();
                joint.connectedBody = parts[b.Parent];
                joint.xMotion = joint.yMotion = joint.zMotion = ConfigurableJointMotion.Locked;
                joint.angularXMotion = joint.angularYMotion = joint.angularZMotion = ConfigurableJointMotion.Limited;
                var drive = new JointDrive { positionSpring = 1000f, positionDamper = 50f, maximumForce = float.MaxValue };
                joint.angularXDrive = joint.angularYZDrive = joint.slerpDrive = drive;
                g.AddComponent<AnimationJoint>().joint = joint;
            }
            Marker(parts["M_Hand_Left"], "M_Wrist_Left", new Vector3(0f, 0f, 0.14f) * size);
            Marker(parts["M_Hand_Right"], "M_Wrist_Right", new Vector3(0f, 0f, 0.14f) * size);
            Marker(parts["M_Foot_Left"], "M_Ankle_Left", new Vector3(0f, 0.04f, -0.06f) * size);
            Marker(parts["M_Foot_Right"], "M_Ankle_Right", new Vector3(0f, 0.04f, -0.06f) * size);

            Skin(rt, parts, size);
            var eyes = new GameObject("EyeSpawner");
            eyes.transform.SetParent(parts["M_Head"].transform, false);
            eyes.AddComponent<EyeSpawner>().eyeObject = GameHost.EyePrefab;

            var forward = new GameObject("CharacterForward");
            forward.transform.SetParent(rt, false);

            var unit = root.AddComponent<Unit>();
            unit.api = root.AddComponent<AI.UnitAPI>();
            root.AddComponent<GameObjectEntity>();
            var data = root.AddComponent<DataHandler>();
            var health = root.AddComponent<HealthHandler>();
            var weapons = root.AddComponent<WeaponHandler>();
            data.balance = root.AddComponent<Balance>();
            data.balance.strength = bp.balanceMultiplier;
            root.AddComponent<UnitAI>();
            root.AddComponent<Movement>();
            unit.data = data; unit.Team = team; unit.unitBlueprint = bp;
            data.team = team;
            data.health = data.maxHealth = bp.health;
            data.movementSpeed = bp.movementSpeedMultiplier;
            data.healthHandler = health; health.data = data; health.unit = unit;
            data.weaponHandler = weapons;
            data.mainRig = parts["M_Waist"];
            data.characterForwardObject = forward.transform;
            data.hip = unit.Hip = parts["M_Waist"].transform;
            data.torso = parts["M_Torso"].transform;
            data.head = unit.Head = parts["M_Head"].transform;
            data.leftArm = parts["M_Arm_Left"].transform; data.rightArm = parts["M_Arm_Right"].transform;
            data.leftHand = parts["M_Hand_Left"].transform; data.rightHand = parts["M_Hand_Right"].transform;
            data.legLeft = parts["M_Leg_Left"].transform; data.legRight = parts["M_Leg_Right"].transform;
            data.footLeft = parts["M_Foot_Left"].transform; data.footRight = parts["M_Foot_Right"].transform;

            weapons.leftWeapon = Arm(bp, unit, parts["M_Hand_Left"], size, bp.weapons == WeaponKind.Fists, colliders);
            weapons.rightWeapon = Arm(bp, unit, parts["M_Hand_Right"], size, true, colliders);
            for (int i = 0; i < colliders.Count; i++)
                for (int k = i + 1; k < colliders.Count; k++) Physics.IgnoreCollision(colliders[i], colliders[k]);
            return unit;
        }

        // The unit's body: a skinned mesh of one box per bone, each box weighted wholly to its bone.
        static void Skin(Transform root, Dictionary<string, Rigidbody> parts, float size)
        {
            var body = new GameObject("Body");
            body.transform.SetParent(root, false);
            var vertices = new List<Vector3>();
            var weights = new List<BoneWeight>();
            var triangles = new List<int>();
            int[] faces = { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            for (int i = 0; i < Bones.Length; i++)
            {
                Vector3 half = Bones[i].Size * (0.5f * size);
                foreach (int f in faces) triangles.Add(vertices.Count + f);
                for (int c = 0; c < 8; c++)
                {
                    vertices.Add(Bones[i].At * size + Vector3.Scale(half, new Vector3((c & 1) == 0 ? -1f : 1f, (c & 2) == 0 ? -1f : 1f, (c & 4) == 0 ? -1f : 1f)));
                    weights.Add(new BoneWeight { boneIndex0 = i, weight0 = 1f });
                }
            }
            Transform[] bones = Bones.Select(b => parts[b.Name].transform).ToArray();
            var mesh = new Mesh { name = "UnitBody" };
            mesh.vertices = vertices.ToArray();
            mesh.boneWeights = weights.ToArray();
            mesh.bindposes = bones.Select(b => b.worldToLocalMatrix * body.transform.localToWorldMatrix).ToArray();
            mesh.triangles = triangles.ToArray();
            mesh.RecalculateBounds();
            var skin = body.AddComponent<SkinnedMeshRenderer>();
            skin.sharedMesh = mesh;
            skin.bones = bones;
            skin.rootBone = parts["M_Waist"].transform;
        }

        static void Marker(Rigidbody body, string name, Vector3 local)
        {
            var g = new GameObject(name);
            g.transform.SetParent(body.transform, false);
            g.transform.localPosition = local;
        }

        static Weapon Arm(UnitBlueprint bp, Unit unit, Rigidbody hand, float size, bool melee, List<Collider> colliders)
        {
            var g = new GameObject(melee ? "Weapon_Fist" : "Weapon_Bow");
            g.transform.SetParent(hand.transform, false);
            g.transform.localPosition = new Vector3(0f, 0f, 0.14f) * size;
            var holder = g.AddComponent<TeamHolder>();
            holder.team = unit.Team;
            holder.spawner = unit.gameObject;
            g.AddComponent<MeshRenderer>();   // the weapon's visible model
            if (!melee)
            {
                var bow = g.AddComponent<RangeWeapon>();
                bow.maxRange = 22f;
                bow.internalCooldown = 2f;
                bow.projectileDamage = bp.weaponDamage;
                if (bp.weapons == WeaponKind.IceBow) bow.iceAmount = 0.34f;
                return bow;
            }
            var weapon = g.AddComponent<Weapon>();
            weapon.maxRange = 1f * size;
            var fist = new GameObject("Fist");
            fist.transform.SetParent(g.transform, false);
            var sphere = fist.AddComponent<SphereCollider>();
            sphere.radius = 0.08f;
            colliders.Add(sphere);
            var hit = fist.AddComponent<CollisionWeapon>();
            hit.damage = bp.weaponDamage * bp.damageMultiplier;
            hit.teamHolder = holder;
            return weapon;
        }
    }
}

namespace DM
{
    public class ContentDatabase
    {
        static ContentDatabase instance;
        readonly List<Landfall.TABS.UnitBlueprint> units = new List<Landfall.TABS.UnitBlueprint>();
        readonly List<Landfall.TABS.Faction> factions = new List<Landfall.TABS.Faction>();

        public static ContentDatabase Instance() { return instance ?? (instance = new ContentDatabase()); }
        public IEnumerable<Landfall.TABS.UnitBlueprint> GetAllUnitBlueprints() { return units.ToArray(); }
        public IEnumerable<Landfall.TABS.Faction> GetAllFactions() { return factions.ToArray(); }
        public void AddUnit(Landfall.TABS.UnitBlueprint unit) { if (!units.Contains(unit)) units.Add(unit); }
        public void AddFaction(Landfall.TABS.Faction faction) { if (!factions.Contains(faction)) factions.Add(faction); }
    }
}
