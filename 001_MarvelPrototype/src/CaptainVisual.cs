/*
 * Builds and drives the Captain America look for one unit: a textured costume through SpiderSuit,
 * six tinted equipment materials, and named meshes read from a binary asset. The holster, pistol
 * and muzzle flash are made from those meshes by Part. Build must run first, since Part,
 * PlacePistol and OnDestroy all use what it creates. After that, DrawPistol and AimPistol only set
 * state, and LateUpdate re-places the pistol every frame, holstered or held. Fired shows the
 * muzzle flash, and LateUpdate hides it again once its short timer runs out.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MarvelPrototype
{
    public sealed class CaptainVisual : MonoBehaviour
    {
        internal UnitRef Owner;
        internal SpiderSuit Suit;
        internal GameObject Pistol;
        internal GameObject Holster;
        internal Material[] Materials;
        private Texture2D atlas;
        private Material costume;
        private bool drawn;
        private Quaternion pistolAim;
        private GameObject flash;
        private float flashUntil;
        private Material flashMaterial;
        private readonly NativeEquipmentPose pistolGrip = new NativeEquipmentPose();

        internal readonly Dictionary<string, Mesh> Meshes = new Dictionary<string, Mesh>();

        /// <summary>
        /// Muzzle offset in the pistol mesh's local space; the flash object is placed at this same
        /// point.
        /// </summary>
        private static readonly Vector3 muzzleLocal = new Vector3(0, 0.176f, 0.355f);

        /// <summary>
        /// Falls back to the right hand's position while no pistol exists or after it has been
        /// destroyed.
        /// </summary>
        internal Vector3 Muzzle => Pistol ? Pistol.transform.TransformPoint(muzzleLocal) : Owner.RightHand.position;

        internal void Build(UnitRef unit)
        {
            Owner = unit;
            Shader standard = Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse");
            atlas = Assets.Texture("CaptainAtlas.png");
            costume = new Material(standard)
            {
                name = "Captain_AuthoredCostume",
                mainTexture = atlas,
                color = Color.white
            };
            costume.SetFloat("_Glossiness", 0.06f);
            // One material per submesh: a face's material index in the asset picks both its
            // submesh and its tint.
            Materials = new Material[6];
            Color[] colors =
            {
                new Color(0.77f, 0.14f, 0.19f), new Color(0.94f, 0.95f, 0.91f),
                new Color(0.14f, 0.30f, 0.58f), new Color(0.57f, 0.63f, 0.68f),
                new Color(0.38f, 0.22f, 0.14f), new Color(0.075f, 0.085f, 0.11f)
            };
            for (int i = 0; i < Materials.Length; i++)
            {
                Materials[i] = new Material(standard)
                {
                    name = "Captain_Equipment_" + i,
                    color = colors[i]
                };
                // Index 4 gets metallic 0 and gloss 0.08, index 3 metallic 0.4, and the rest
                // metallic 0.22 with gloss 0.18.
                Materials[i].SetFloat("_Metallic", i == 4 ? 0 : i == 3 ? 0.4f : 0.22f);
                Materials[i].SetFloat("_Glossiness", i == 4 ? 0.08f : 0.18f);
            }
            // Layout: "CAP1", a part count, then per part a length-prefixed UTF-8 name, vertex and
            // face counts, three floats per vertex, and four ints per face (three vertex indices
            // plus a material index).
            using (var reader = new System.IO.BinaryReader(new System.IO.MemoryStream(Assets.Bytes("CaptainEquipment.bin"))))
            {
                if (new string(reader.ReadChars(4)) != "CAP1") throw new System.IO.InvalidDataException("Captain equipment asset header");
                int total = reader.ReadInt32();
                for (int part = 0; part < total; part++)
                {
                    string name = System.Text.Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32())); int vertexCount = reader.ReadInt32(), faceCount = reader.ReadInt32();
                    Vector3[] vertices = new Vector3[vertexCount];
                    List<int>[] submeshes = new List<int>[Materials.Length];
                    for (int i = 0; i < submeshes.Length; i++) submeshes[i] = new List<int>();
                    for (int i = 0; i < vertexCount; i++) vertices[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    // A material index outside 0–5 throws here, and a repeated part name throws at
                    // Meshes.Add.
                    for (int i = 0; i < faceCount; i++) { int a = reader.ReadInt32(), b = reader.ReadInt32(), c = reader.ReadInt32(), material = reader.ReadInt32(); submeshes[material].AddRange(new[] { a, b, c }); }
                    Mesh imported = new Mesh { name = "Captain_" + name }; imported.vertices = vertices; imported.subMeshCount = submeshes.Length;
                    for (int i = 0; i < submeshes.Length; i++) imported.SetTriangles(submeshes[i], i);
                    imported.RecalculateNormals(); imported.RecalculateBounds(); Meshes.Add(name, imported);
                }
            }
            Suit = gameObject.AddComponent<SpiderSuit>();
            Suit.BuildVariant(unit, MeshAsset.Read("CaptainMesh.bin"), costume, "CaptainAmerica");
            // The holster sits at a fixed surface point of socket 0 and takes that socket's
            // rotation, which is also the starting aim.
            Holster = Part("Holster", unit.Art.Socket(0));
            Quaternion bodyRotation = unit.Art.Socket(0).rotation;
            Holster.transform.position = unit.Art.SurfacePoint(0, new Vector3(0.238f, 0.025f, 0.045f));
            Holster.transform.rotation = bodyRotation;
            pistolAim = bodyRotation;
            Pistol = Part("Pistol", Holster.transform);
            DrawPistol(false);
            flash = Part("MuzzleFlash", Pistol.transform);
            flash.transform.localPosition = muzzleLocal;
            flash.transform.localRotation = Quaternion.identity;
            flashMaterial = new Material(Shader.Find("Sprites/Default") ?? standard)
            {
                name = "Captain_ClassicMuzzleFlash",
                color = new Color(1f, 0.78f, 0.22f)
            };
            // Part gave the flash one slot per equipment material, so every slot is filled with
            // the flash material to tint all submeshes.
            var multipleMaterials = new Material[Materials.Length];
            for (int i = 0; i < multipleMaterials.Length; i++) multipleMaterials[i] = flashMaterial;
            flash.GetComponent<MeshRenderer>().sharedMaterials = multipleMaterials;
            flash.SetActive(false);
        }

        /// <summary>
        /// The name must match a part read from the equipment asset, or the Meshes lookup throws.
        /// </summary>
        internal GameObject Part(string name, Transform parent)
        {
            var part = new GameObject("Marvel_Captain_" + name);
            if (parent) part.transform.SetParent(parent, false);
            // Parenting happens before scaling so WorldScale can cancel whatever scale the parent
            // contributes.
            WorldScale(part.transform, Owner.Scale);
            part.AddComponent<MeshFilter>().sharedMesh = Meshes[name];
            part.AddComponent<MeshRenderer>().sharedMaterials = Materials;
            return part;
        }

        internal void DrawPistol(bool drawn)
        {
            this.drawn = drawn;
            PlacePistol();
        }

        private void PlacePistol()
        {
            // Does nothing until Build has set the owner and pistol, or once the hand is gone.
            if (!Pistol || Owner == null || !Owner.RightHand) return;
            if (drawn)
            {
                pistolGrip.Held(Pistol.transform, Owner, false, pistolAim, Owner.Scale, Vector3.zero, NativeEquipmentPose.Aiming(Owner));
                return;
            }
            if (Pistol.transform.parent != Holster.transform) Pistol.transform.SetParent(Holster.transform, false);
            // Holstered, the pistol is turned 90° about the holster's X axis, then offset down and
            // back along that rotated frame, scaled with the unit.
            Quaternion rotation = Holster.transform.rotation * Quaternion.Euler(90, 0, 0);
            Pistol.transform.rotation = rotation;
            Pistol.transform.position = Holster.transform.position + rotation * new Vector3(0, -0.15f, -0.104f) * Owner.Scale;
            WorldScale(Pistol.transform, Owner.Scale);
        }

        /// <summary>
        /// Sets the local scale so the world scale equals the given value; for example, with a
        /// parent lossy scale of 2 and scale 1, localScale becomes 0.5. Parent axes are clamped to
        /// at least 0.001 so a zero scale never divides by zero.
        /// </summary>
        static void WorldScale(Transform target, float scale)
        {
            Transform parent = target.parent;
            Vector3 inherited = parent ? parent.lossyScale : Vector3.one;
            target.localScale = new Vector3(
                scale / Mathf.Max(0.001f, Mathf.Abs(inherited.x)),
                scale / Mathf.Max(0.001f, Mathf.Abs(inherited.y)),
                scale / Mathf.Max(0.001f, Mathf.Abs(inherited.z)));
        }

        internal void AimPistol(Vector3 direction)
        {
            // Directions of length 0.1 or less are ignored, because they give no usable look
            // rotation.
            if (!Pistol || direction.sqrMagnitude <= 0.01f) return;
            pistolAim = Quaternion.LookRotation(direction, Vector3.up);
            PlacePistol();
        }

        internal void Fired()
        {
            if (!flash) return;
            // The flash stays visible for about 0.055 s; LateUpdate turns it off once Time.time
            // passes this mark.
            flashUntil = Time.time + 0.055f;
            flash.SetActive(true);
        }

        void LateUpdate()
        {
            // Runs every frame so the pistol follows the animated hand or holster, whatever the
            // aim or draw state.
            PlacePistol();
            if (flash && Time.time >= flashUntil) flash.SetActive(false);
        }

        void OnDestroy()
        {
            if (Pistol) Destroy(Pistol);
            if (Holster) Destroy(Holster);
            if (Suit) Destroy(Suit);
            foreach (var mesh in Meshes.Values) if (mesh) Destroy(mesh);
            if (Materials != null) foreach (var material in Materials) if (material) Destroy(material);
            if (costume) Destroy(costume);
            if (atlas) Destroy(atlas);
            if (flashMaterial) Destroy(flashMaterial);
        }
    }
}
