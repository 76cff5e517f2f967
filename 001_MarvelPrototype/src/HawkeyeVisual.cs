/*
 * Builds and poses a bow-and-arrow hero visual. A static cache loads one atlas texture, makes a
 * costume material and eight colour materials, and parses named part meshes from a binary file. A
 * component then attaches bow and quiver parts to a unit and re-poses the bow every frame. Ensure
 * must run before any part is made, and Part and Build both call it. Tipped arrows get their own
 * tinted material, which a lease component destroys along with the arrow. The shared meshes and
 * materials live until Release. The component's Draw value pulls the bowstring midpoint and the
 * nocked arrow back along the bow's local Z.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace MarvelPrototype
{
    internal static class HawkeyeAssets
    {
        /// <summary>
        /// One material per colour slot. Each part mesh has one submesh per slot, so Materials[r]
        /// colours submesh r.
        /// </summary>
        internal static Material[] Materials;
        internal static Material Costume;
        internal static Material Cable;
        internal static readonly Dictionary<string, Mesh> Meshes = new Dictionary<string, Mesh>();
        static Texture2D atlas;

        internal static void Ensure()
        {
            // Costume acts as the loaded flag. Release clears it, and also empties Meshes, so a
            // later Ensure rebuilds everything without hitting duplicate keys.
            if (Costume) return;
            Shader shader = Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse");
            if (!shader) throw new InvalidOperationException("Hawkeye shader unavailable");
            atlas = Assets.Texture("HawkeyeAtlas.png");
            Costume = new Material(shader) { name = "Hawkeye_TABS_Costume", mainTexture = atlas, color = Color.white };
            if (Costume.HasProperty("_Glossiness")) Costume.SetFloat("_Glossiness", .06f);
            Color[] colors = {
                new Color(.10f,.12f,.15f), new Color(.44f,.20f,.54f), new Color(.65f,.69f,.72f), new Color(.31f,.23f,.19f),
                new Color(.56f,.29f,.66f), Color.white, new Color(.92f,.65f,.18f), new Color(.32f,.83f,.96f)
            };
            Materials = new Material[colors.Length];
            for (int i = 0; i < colors.Length; i++)
            {
                Materials[i] = new Material(shader) { name = "Hawkeye_Equipment_" + i, color = colors[i] };
                // Only slot 2 gets a metallic value (.35). The others stay non-metallic.
                if (Materials[i].HasProperty("_Metallic")) Materials[i].SetFloat("_Metallic", i == 2 ? .35f : 0f);
                if (Materials[i].HasProperty("_Glossiness")) Materials[i].SetFloat("_Glossiness", .12f);
            }
            Cable = new Material(Shader.Find("Sprites/Default") ?? shader) { name = "Hawkeye_BowCable", color = new Color(.68f, .70f, .73f) };
            // Expected layout: four header chars, then a part count. For each part: a name length
            // and UTF-8 name, vertex and face counts, the vertices as float triples, and face
            // records of three vertex indices plus a colour route.
            using (var reader = new BinaryReader(new MemoryStream(Assets.Bytes("HawkeyeEquipment.bin"))))
            {
                if (new string(reader.ReadChars(4)) != "CAP1") throw new InvalidDataException("Hawkeye equipment header");
                int count = reader.ReadInt32();
                // Counts outside their allowed ranges throw. These are 4 to 16 parts, names of 1
                // to 64 bytes, 3 to 60000 vertices and 1 to 20000 faces.
                if (count < 4 || count > 16) throw new InvalidDataException("Hawkeye equipment count");
                for (int p = 0; p < count; p++)
                {
                    int nameL = reader.ReadInt32();
                    if (nameL < 1 || nameL > 64) throw new InvalidDataException("Hawkeye part name");
                    string name = Encoding.UTF8.GetString(reader.ReadBytes(nameL));
                    int v = reader.ReadInt32(), f = reader.ReadInt32();
                    if (v < 3 || v > 60000 || f < 1 || f > 20000) throw new InvalidDataException("Hawkeye part size");
                    var vertices = new Vector3[v];
                    var routes = new List<int>[colors.Length];
                    for (int r = 0; r < routes.Length; r++) routes[r] = new List<int>();
                    for (int i = 0; i < v; i++) vertices[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    for (int i = 0; i < f; i++)
                    {
                        int a = reader.ReadInt32(), b = reader.ReadInt32(), c = reader.ReadInt32(), route = reader.ReadInt32();
                        // Every index must fall inside this part's vertex array, and the route
                        // must name an existing colour slot.
                        if (a < 0 || b < 0 || c < 0 || a >= v || b >= v || c >= v || route < 0 || route >= colors.Length) throw new InvalidDataException("Hawkeye part face");
                        routes[route].Add(a); routes[route].Add(b); routes[route].Add(c);
                    }
                    var mesh = new Mesh { name = "Hawkeye_" + name };
                    mesh.vertices = vertices; mesh.subMeshCount = colors.Length;
                    // Every slot gets a submesh even when it is empty, so submesh indices always
                    // line up with Materials.
                    for (int r = 0; r < routes.Length; r++) mesh.SetTriangles(routes[r], r);
                    // Meshes.Add throws if two parts share a name.
                    mesh.RecalculateNormals(); mesh.RecalculateBounds(); Meshes.Add(name, mesh);
                }
            }
        }

        /// <summary>
        /// Meshes[name] throws for a name that is not in the file. Renderers share the cached mesh
        /// and the material objects, so a change to either shows on every part that uses it.
        /// </summary>
        internal static GameObject Part(string name, Transform parent = null)
        {
            Ensure();
            GameObject p = new GameObject("Marvel_Hawkeye_" + name);
            if (parent) p.transform.SetParent(parent, false);
            p.AddComponent<MeshFilter>().sharedMesh = Meshes[name];
            p.AddComponent<MeshRenderer>().sharedMaterials = Materials;
            return p;
        }
        /// <summary>
        /// Sets the local scale to the target world scale divided by the parent's lossy scale on
        /// each axis. For example, a parent at lossy scale 2 with scale 1 gives local .5. The .001
        /// floor avoids division by zero.
        /// </summary>
        internal static void WorldScale(Transform t, float scale)
        {
            Vector3 p = t.parent ? t.parent.lossyScale : Vector3.one;
            t.localScale = new Vector3(scale / Mathf.Max(.001f, Mathf.Abs(p.x)), scale / Mathf.Max(.001f, Mathf.Abs(p.y)), scale / Mathf.Max(.001f, Mathf.Abs(p.z)));
        }
        /// <summary>
        /// Kinds without a case here, such as Normal, use the grey default.
        /// </summary>
        internal static Color ArrowColor(HawkeyeArrowKind kind)
        {
            switch (kind)
            {
                case HawkeyeArrowKind.Explosive: return new Color(1, .43f, .14f);
                case HawkeyeArrowKind.Shock: return new Color(.24f, .8f, 1);
                case HawkeyeArrowKind.Smoke: return new Color(.63f, .68f, .71f);
                case HawkeyeArrowKind.Sonic: return new Color(.72f, .47f, 1);
                case HawkeyeArrowKind.Acid: return new Color(.42f, .9f, .18f);
                case HawkeyeArrowKind.Cluster: return new Color(1, .72f, .14f);
                case HawkeyeArrowKind.WebCombo: return Color.white;
                default: return new Color(.7f, .74f, .77f);
            }
        }
        internal static GameObject Arrow(Transform parent, HawkeyeArrowKind kind, bool small = false)
        {
            GameObject a = Part("Arrow", parent);
            if (small) a.transform.localScale = Vector3.one * .55f;
            // Normal and ClusterCharge arrows have no tip, so they keep the shared materials and
            // need no lease.
            if (kind == HawkeyeArrowKind.Normal || kind == HawkeyeArrowKind.ClusterCharge) return a;
            // Grapple arrows get a hook tip, and every other tipped kind gets a payload. The tip
            // sits .75 forward along the arrow.
            string part = kind == HawkeyeArrowKind.Grapple ? "Hook" : "Payload";
            GameObject payload = Part(part, a.transform);
            payload.transform.localPosition = new Vector3(0, 0, .75f);
            // The tip's slot 1 material is a tinted copy, so recolouring it leaves the shared
            // palette untouched for other parts.
            var m = new Material(Materials[1]) { name = "Hawkeye_" + kind + "_Payload", color = ArrowColor(kind) };
            var rs = (Material[])Materials.Clone(); rs[1] = m;
            payload.GetComponent<MeshRenderer>().sharedMaterials = rs;
            // The lease owns the copy and destroys it when the arrow object is destroyed.
            a.AddComponent<HawkeyeMaterialLease>().Owned = m;
            return a;
        }
        internal static void Release()
        {
            // Destroys all cached assets and clears the references, so the next Ensure builds them
            // again.
            foreach (var m in Meshes.Values) if (m) UnityEngine.Object.Destroy(m); Meshes.Clear();
            if (Materials != null) foreach (var m in Materials) if (m) UnityEngine.Object.Destroy(m); Materials = null;
            if (Costume) UnityEngine.Object.Destroy(Costume); if (atlas) UnityEngine.Object.Destroy(atlas);
            if (Cable) UnityEngine.Object.Destroy(Cable); Cable = null; Costume = null; atlas = null;
        }
    }
    public sealed class HawkeyeMaterialLease : MonoBehaviour { internal Material Owned; void OnDestroy() { if (Owned) Destroy(Owned); } }
    public sealed class HawkeyeVisual : MonoBehaviour
    {
        internal UnitRef Owner;
        internal Vector3 Aim = Vector3.forward;
        internal SpiderSuit Suit;
        internal GameObject Bow, Quiver, Nocked;
        LineRenderer bowstring;
        readonly NativeEquipmentPose grip = new NativeEquipmentPose();
        internal float Draw, Yaw, Pitch;
        /// <summary>
        /// The nock moves back along bow-local Z as Draw grows. Draw 0 gives Z 0 and Draw 1 gives Z
        /// -.34.
        /// </summary>
        internal Vector3 Nock { get { return Bow.transform.TransformPoint(new Vector3(0, 0, -.34f * Draw)); } }
        /// <summary>
        /// This point lies .82 times the unit's scale ahead of the nock, along the bow's forward.
        /// </summary>
        internal Vector3 ReleasePoint { get { return Nock + Bow.transform.forward * .82f * Owner.Scale; } }

        internal void Build(UnitRef unit)
        {
            Owner = unit; Aim = unit.Forward;
            HawkeyeAssets.Ensure();
            Suit = gameObject.AddComponent<SpiderSuit>();
            // Ensure runs first because the suit needs the costume material.
            Suit.BuildVariant(unit, MeshAsset.Read("HawkeyeMesh.bin"), HawkeyeAssets.Costume, "Hawkeye");
            // The bow hangs from the unit's grip(true) transform and is rescaled so its world size
            // follows the unit's scale.
            Bow = HawkeyeAssets.Part("Bow", unit.Art.Grip(true)); HawkeyeAssets.WorldScale(Bow.transform, unit.Scale);
            Quiver = HawkeyeAssets.Part("Quiver", unit.Art.Socket(1));
            // The quiver is placed on a surface point of socket 1, tilted -16 degrees about Z
            // relative to that socket's rotation, and then scaled to the unit.
            var chest = unit.Art.Socket(1).rotation; Quiver.transform.position = unit.Art.SurfacePoint(1, new Vector3(.12f, .08f, -.225f)); Quiver.transform.rotation = chest * Quaternion.Euler(0, 0, -16); HawkeyeAssets.WorldScale(Quiver.transform, unit.Scale);
            // The string uses bow-local coordinates, so it moves with the bow. Its three points
            // are set in Align.
            bowstring = Bow.AddComponent<LineRenderer>(); bowstring.sharedMaterial = HawkeyeAssets.Cable; bowstring.useWorldSpace = false; bowstring.widthMultiplier = .012f; bowstring.positionCount = 3; bowstring.numCapVertices = 2;
            Align();
        }
        internal void NockArrow(HawkeyeArrowKind kind)
        {
            ClearArrow(); Nocked = HawkeyeAssets.Arrow(Bow.transform, kind);
            // The arrow starts at the current draw position, and Align keeps it there in later
            // frames.
            Nocked.transform.localPosition = new Vector3(0, 0, -.34f * Draw);
        }
        /// <summary>
        /// Clearing the arrow also resets Draw to 0.
        /// </summary>
        internal void ClearArrow() { if (Nocked) UnityEngine.Object.Destroy(Nocked); Nocked = null; Draw = 0; }
        internal void Align()
        {
            // Does nothing until Build has made the bow and the owner has a left hand.
            if (!Bow || Owner == null || !Owner.LeftHand) return;
            // Falls back to the unit's forward when Aim is near zero, and to world forward if that
            // is also near zero.
            Vector3 forward = Aim.sqrMagnitude > .01f ? Aim.normalized : Owner.Forward; if (forward.sqrMagnitude < .01f) forward = Vector3.forward;
            // Pitch and Yaw are applied on top of the look rotation toward the aim.
            grip.Held(Bow.transform, Owner, true, Quaternion.LookRotation(forward, Vector3.up) * Quaternion.Euler(Pitch, Yaw, 0), Owner.Scale, Vector3.zero, NativeEquipmentPose.Aiming(Owner));
            // The string's ends stay at ±.74 Y. Its middle point follows the same draw offset as
            // the nock.
            bowstring.SetPosition(0, new Vector3(0, .74f, .025f)); bowstring.SetPosition(1, new Vector3(0, 0, -.34f * Draw)); bowstring.SetPosition(2, new Vector3(0, -.74f, .025f));
            if (Nocked) Nocked.transform.localPosition = new Vector3(0, 0, -.34f * Draw);
        }
        /// <summary>
        /// Runs in LateUpdate, after every Update in the frame, so the bow follows the hand's
        /// latest pose.
        /// </summary>
        void LateUpdate() { Align(); }
        void OnDestroy() { ClearArrow(); if (Bow) Destroy(Bow); if (Quiver) Destroy(Quiver); if (Suit) Destroy(Suit); }
    }
}
