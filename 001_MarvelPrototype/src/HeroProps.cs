/*
 * Loads a binary prop pack into Unity materials and per-part meshes keyed by part name, and builds
 * renderable objects from them. Get loads each resource once into a static table, which Release
 * empties after destroying every mesh and material. Load reads a header, the material records,
 * then the part records, throwing InvalidDataException for any count, index or size out of range.
 * Part objects share the pack's meshes and materials rather than copying them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace MarvelPrototype
{
    internal sealed class HeroProps
    {
        internal Material[] Materials;
        internal readonly string Name;
        private readonly Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();
        private static readonly Dictionary<string, HeroProps> packs = new Dictionary<string, HeroProps>();
        private HeroProps(string name){ Name = name; }

        internal static HeroProps Get(string resource)
        {
            // A pack that fails to load is never stored, so the next Get for it tries again.
            HeroProps h; if (packs.TryGetValue(resource, out h)) return h;
            h = new HeroProps(resource); h.Load(Assets.Bytes(resource)); packs[resource] = h; return h;
        }

        private void Load(byte[] bytes)
        {
            // Falls back to the legacy diffuse shader when Standard is not found; properties below
            // are set only if that shader has them.
            Shader shader = Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse");
            if (!shader) throw new InvalidOperationException("Hero prop shader unavailable");
            using (BinaryReader r = new BinaryReader(new MemoryStream(bytes)))
            {
                // The pack opens with a four-character tag, then part and material counts as
                // 32-bit integers.
                if (new string(r.ReadChars(4)) != "MPK1") throw new InvalidDataException(Name + " header");
                int partCount = r.ReadInt32(), materialCount = r.ReadInt32();
                if (partCount < 1 || partCount > 200 || materialCount < 1 || materialCount > 32) throw new InvalidDataException(Name + " counts");
                Materials = new Material[materialCount];
                for (int i = 0; i < materialCount; i++)
                {
                    // Each material record is ten floats: RGBA colour, metallic, roughness, RGB
                    // emission and an emission scale.
                    Color color = new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    float metallic = r.ReadSingle(), rough = r.ReadSingle();
                    Color emission = new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    float emissionScale = r.ReadSingle();
                    Material mat = new Material(shader){ name="Marvel_"+Path.GetFileNameWithoutExtension(Name)+"_"+i, color=color};
                    if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", Mathf.Clamp01(metallic));
                    // The stored roughness value is clamped to 0..1 and inverted into smoothness
                    // for _Glossiness.
                    if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", 1f - Mathf.Clamp01(rough));
                    // Emission is enabled only for a positive scale; scale 2 turns an emission of
                    // (0.5, 0.2, 0) into (1, 0.4, 0).
                    if (emissionScale>0f){ mat.EnableKeyword("_EMISSION"); mat.SetColor("_EmissionColor", emission*emissionScale); }
                    Materials[i]=mat;
                }
                for (int part=0;part<partCount;part++)
                {
                    // Each part record holds a UTF-8 name of 1 to 64 bytes, vertex and face
                    // counts, a position and normal per vertex, then faces of three vertex indices
                    // plus a material index.
                    int nameLength=r.ReadInt32(); if(nameLength<1||nameLength>64) throw new InvalidDataException(Name+" part name");
                    string part_name=Encoding.UTF8.GetString(r.ReadBytes(nameLength));
                    int vertexCount=r.ReadInt32(), faceCount=r.ReadInt32();
                    // The 65000 vertex cap keeps indices within a mesh's default 16-bit index
                    // format.
                    if(vertexCount<3||vertexCount>65000||faceCount<1||faceCount>60000) throw new InvalidDataException(Name+" geometry size "+part_name);
                    Vector3[] vertices=new Vector3[vertexCount], normals=new Vector3[vertexCount];
                    for(int v=0;v<vertexCount;v++){
                        vertices[v]=new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle());
                        normals[v]=new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle());
                        if(!HulkCombat.Finite(vertices[v])||!HulkCombat.Finite(normals[v])) throw new InvalidDataException(Name+" nonfinite "+part_name);
                    }
                    // Faces are grouped by material index so each material becomes one submesh in
                    // Materials order; a material with no faces leaves its submesh empty.
                    List<int>[] triangles=new List<int>[materialCount];
                    for(int m=0;m<materialCount;m++) triangles[m]=new List<int>();
                    for(int face=0;face<faceCount;face++){
                        int a=r.ReadInt32(), b=r.ReadInt32(), c=r.ReadInt32(), mat=r.ReadInt32();
                        if(a<0||b<0||c<0||a>=vertexCount||b>=vertexCount||c>=vertexCount||mat<0||mat>=materialCount) throw new InvalidDataException(Name+" face "+part_name);
                        triangles[mat].Add(a); triangles[mat].Add(b); triangles[mat].Add(c);
                    }
                    Mesh mesh=new Mesh{name="Marvel_"+part_name, vertices=vertices, normals=normals, subMeshCount=materialCount};
                    for(int m=0;m<materialCount;m++) mesh.SetTriangles(triangles[m], m);
                    mesh.RecalculateBounds();
                    // Part names must be unique within a pack, because meshes are looked up by
                    // name.
                    if(meshes.ContainsKey(part_name)) throw new InvalidDataException(Name+" duplicate part "+part_name);
                    meshes.Add(part_name, mesh);
                }
                // Leftover bytes mean the counts disagree with the data, so the pack is rejected.
                if(r.BaseStream.Position!=r.BaseStream.Length) throw new InvalidDataException(Name+" trailing bytes");
            }
        }

        internal bool Has(string part){ return meshes.ContainsKey(part); }
        internal Mesh Mesh(string part){ Mesh m; if(!meshes.TryGetValue(part,out m)) throw new KeyNotFoundException(Name+" has no part "+part); return m; }
        /// <summary>
        /// Any overrideMaterials array takes the place of Materials, with one entry per submesh in
        /// material index order.
        /// </summary>
        internal GameObject Part(string part, Transform parent=null, float scale=1f, Material[] overrideMaterials=null)
        {
            GameObject o=new GameObject("Marvel_"+part);
            if(parent) o.transform.SetParent(parent,false);
            o.AddComponent<MeshFilter>().sharedMesh=Mesh(part);
            o.AddComponent<MeshRenderer>().sharedMaterials=overrideMaterials ?? Materials;
            HawkeyeAssets.WorldScale(o.transform,scale); return o;
        }
        /// <summary>
        /// Packs requested after this call are loaded again from their bytes.
        /// </summary>
        internal static void Release()
        {
            foreach(HeroProps h in packs.Values)
            {
                foreach(Mesh m in h.meshes.Values) if(m) UnityEngine.Object.Destroy(m);
                if(h.Materials!=null) foreach(Material mt in h.Materials) if(mt) UnityEngine.Object.Destroy(mt);
            }
            packs.Clear();
        }
    }
}
