using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace MarvelPrototype
{
    /// <summary>
    /// Holds one costume piece read from the wardrobe data: its mesh plus the integers and sizes
    /// that Ensure range-checks, with Bone in 0..14, Child in -1..14, Region in 0..5 and GlowColor
    /// a palette index.
    /// </summary>
    internal sealed class WobblerGarment
    {
        internal string Name;
        internal Mesh Mesh;
        internal int Bone, Child, Region, GlowColor;
        internal float Width, Depth;
    }
    /// <summary>
    /// Builds a material palette and per-form garment meshes once, then hands them out by form
    /// until Release destroys them and the next Ensure rebuilds them.
    /// </summary>
    internal static class WobblerCostumes
    {
        /// <summary>
        /// Each palette index keys three things: the Color helper, the Palette material of the same
        /// index, and the submesh a face joins.
        /// </summary>
        static readonly Color32[] colors = {
            new Color32(187,35,45,255), new Color32(33,64,114,255), new Color32(27,31,39,255), new Color32(235,238,226,255),
            new Color32(218,177,138,255), new Color32(83,49,33,255), new Color32(214,164,70,255), new Color32(35,39,49,255),
            new Color32(83,46,113,255), new Color32(101,136,149,255), new Color32(86,151,67,255), new Color32(132,145,153,255),
            new Color32(26,79,53,255), new Color32(71,80,83,255), new Color32(100,31,34,255), new Color32(106,211,239,255),
            new Color32(71,45,27,255), new Color32(171,64,34,255), new Color32(244,201,38,255), new Color32(28,62,156,255),
            new Color32(12,12,17,255), new Color32(241,242,246,255), new Color32(24,38,92,255), new Color32(158,18,27,255),
            new Color32(150,32,58,255), new Color32(238,232,212,255), new Color32(38,232,112,255), new Color32(255,146,32,255)};
        /// <summary>
        /// Filled only by Ensure, with one garment list per WobblerForm value.
        /// </summary>
        static readonly Dictionary<WobblerForm, List<WobblerGarment>> forms = new Dictionary<WobblerForm, List<WobblerGarment>>();
        /// <summary>
        /// Also serves as the loaded flag: null means Ensure must build the palette and read the
        /// wardrobe.
        /// </summary>
        internal static Material[] Palette;
        /// <summary>
        /// An out-of-range index is clamped, not rejected: Color(-3) gives entry 0 and Color(40)
        /// gives entry 27.
        /// </summary>
        internal static Color Color(int i) { return colors[Mathf.Clamp(i, 0, colors.Length - 1)]; }
        /// <summary>
        /// Only lowers these values: a metallic of 0.5 becomes 0.18, while 0.05 stays 0.05.
        /// </summary>
        internal static void Soften(Material m)
        {
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", Mathf.Min(.18f, m.GetFloat("_Metallic")));
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", Mathf.Min(.1f, m.GetFloat("_Glossiness")));
        }
        /// <summary>
        /// Calls Ensure first, so the first caller pays for loading.
        /// </summary>
        internal static IEnumerable<WobblerGarment> For(WobblerForm f) { Ensure(); return forms[f]; }
        internal static void Ensure()
        {
            // Returns early once Palette is set, so later calls do no work.
            if (Palette != null) return;
            Shader shader = Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse");
            if (!shader) throw new InvalidOperationException("Wobbler wardrobe shader missing");
            Palette = new Material[colors.Length];
            for (int i = 0; i < colors.Length; i++)
            {
                Material m = new Material(shader){name = "Marvel_TABS_Palette_" + i, color = colors[i]};
                // Three smoothness levels are chosen by index: 0.82 for 20, 0.35 for 25 and 0.055
                // for all others.
                m.SetFloat("_Glossiness", i == 20 ? .82f : (i == 25 ? .35f : .055f));
                m.SetFloat("_Metallic", i == 6 || i == 11 ? .16f : 0f);
                // Emission is switched on for four entries, but entry 3 gets black emission, so
                // only 15, 26 and 27 glow, at 1.2, 1.6 and 1.8 times their base colour.
                if (i == 15 || i == 3 || i == 26 || i == 27)
                {
                    m.EnableKeyword("_EMISSION");
                    m.SetColor("_EmissionColor", i == 27 ? Color(i) * 1.8f : (i == 26 ? Color(i) * 1.6f : (i == 15 ? Color(i) * 1.2f : UnityEngine.Color.black)));
                }
                Palette[i] = m;
            }
            using (BinaryReader r = new BinaryReader(new MemoryStream(Assets.Bytes("WobblerWardrobe.bin"))))
            {
                // The stream must start with the four characters WBC1 and then a form count.
                if (new string(r.ReadChars(4)) != "WBC1") throw new InvalidDataException("Wobbler wardrobe header");
                int count = r.ReadInt32();
                // The count must equal the number of WobblerForm values, and the check below
                // rejects undefined and repeated forms, so each form appears exactly once.
                if (count != Enum.GetValues(typeof(WobblerForm)).Length) throw new InvalidDataException("Every Marvel form requires a wardrobe");
                for (int form = 0; form < count; form++)
                {
                    WobblerForm formKind = (WobblerForm)r.ReadInt32();
                    if (!Enum.IsDefined(typeof(WobblerForm), formKind) || forms.ContainsKey(formKind)) throw new InvalidDataException("Invalid or duplicate wardrobe form");
                    // Each form must have 2 to 80 parts.
                    int partCount = r.ReadInt32(); if (partCount < 2 || partCount > 80) throw new InvalidDataException("Wardrobe part count");
                    List<WobblerGarment> list = new List<WobblerGarment>(); forms.Add(formKind, list);
                    for (int part = 0; part < partCount; part++)
                    {
                        // The name is stored as a byte length of 1 to 64 followed by UTF-8 bytes.
                        int nameBytes = r.ReadInt32();
                        if (nameBytes < 1 || nameBytes > 64) throw new InvalidDataException("Wardrobe name");
                        string name = Encoding.UTF8.GetString(r.ReadBytes(nameBytes));
                        WobblerGarment garment = new WobblerGarment
                        {
                            Name = name, Bone = r.ReadInt32(), Child = r.ReadInt32(), Region = r.ReadInt32(),
                            GlowColor = r.ReadInt32(), Width = r.ReadSingle(), Depth = r.ReadSingle()
                        };
                        int vertexCount = r.ReadInt32(), faceCount = r.ReadInt32();
                        // All header fields are validated before any vertex is read, so a bad
                        // count cannot size the arrays below.
                        if (garment.Bone < 0 || garment.Bone >= 15 || garment.Child >= 15 || garment.Child < -1 ||
                            garment.Region < 0 || garment.Region > 5 ||
                            garment.GlowColor < 0 || garment.GlowColor >= colors.Length ||
                            float.IsNaN(garment.Width) || float.IsNaN(garment.Depth) ||
                            garment.Width <= 0f || garment.Depth <= 0f || garment.Width > 3f || garment.Depth > 3f ||
                            vertexCount < 3 || vertexCount > 10000 || faceCount < 1 || faceCount > 10000)
                            throw new InvalidDataException("Wardrobe geometry limits");
                        Vector3[] vertices = new Vector3[vertexCount];
                        for (int i = 0; i < vertexCount; i++)
                        {
                            vertices[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                            // Throws as soon as HulkCombat.Finite returns false for a vertex.
                            if (!HulkCombat.Finite(vertices[i])) throw new InvalidDataException("Nonfinite costume vertex");
                        }
                        // One index list per palette entry, so a face's colour picks both its
                        // submesh and the material drawn with it.
                        List<int>[] submeshes = new List<int>[colors.Length];
                        for (int i = 0; i < submeshes.Length; i++) submeshes[i] = new List<int>();
                        for (int face = 0; face < faceCount; face++)
                        {
                            int a = r.ReadInt32(), b = r.ReadInt32(), c = r.ReadInt32(), color = r.ReadInt32();
                            if (a < 0 || b < 0 || c < 0 || a >= vertexCount || b >= vertexCount || c >= vertexCount ||
                                color < 0 || color >= submeshes.Length) throw new InvalidDataException("Wardrobe face index");
                            // A face with colour 6 appends its three vertex indices to submesh 6;
                            // entries no face uses stay empty.
                            submeshes[color].AddRange(new[]{a,b,c});
                        }
                        Mesh mesh = new Mesh { name = "Marvel_TABS_" + formKind + "_" + name, vertices = vertices, subMeshCount = colors.Length };
                        for (int i = 0; i < submeshes.Length; i++) mesh.SetTriangles(submeshes[i], i);
                        // Normals and bounds are recalculated from the vertices, since the data
                        // holds none.
                        mesh.RecalculateNormals(); mesh.RecalculateBounds();
                        garment.Mesh = mesh;
                        list.Add(garment);
                    }
                }
                // Reading must end exactly at the end of the data; any extra bytes fail the load.
                if (r.BaseStream.Position != r.BaseStream.Length) throw new InvalidDataException("Trailing wardrobe bytes");
            }
        }
        internal static void Release()
        {
            // Destroys every mesh and material the loader created and clears the map, so Palette
            // is null again and the next Ensure reloads everything.
            foreach (List<WobblerGarment> l in forms.Values) foreach (WobblerGarment g in l) if (g.Mesh) UnityEngine.Object.Destroy(g.Mesh);
            forms.Clear();
            if (Palette != null) foreach (Material m in Palette) if (m) UnityEngine.Object.Destroy(m);
            Palette = null;
        }
    }
}
