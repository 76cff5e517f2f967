/*
 * Loads embedded resources from the running assembly and turns them into Unity sprites, a
 * generated glow material and meshes, caching each result in static fields or dictionaries so
 * later requests return the same object. GoblinAssets.Bytes is the single reader; both pack
 * classes call it and then parse their own binary mesh format. A pack enters its cache only after
 * Load finishes, so a load that throws is not stored and will run again on the next Get.
 * GoblinAssets.Release tears everything down in one call. It releases both pack caches first, then
 * destroys the sprites, their textures and the glow objects, and nulls the fields so the next
 * request rebuilds them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace MarvelPrototype.GreenGoblin
{
    internal static class GoblinAssets
    {
        /// <summary>
        /// The default menu sprite built from GoblinIcon.png, kept apart from the per-file cache
        /// below.
        /// </summary>
        private static Sprite icon;
        private static Material glow;
        /// <summary>
        /// The texture Glow generates, held here so Release can destroy it separately from the
        /// material.
        /// </summary>
        private static Texture2D soft;
        private static readonly Dictionary<string, Sprite> icons = new Dictionary<string, Sprite>();

        /// <summary>
        /// The manifest name is the namespace prefix plus name, so "GoblinIcon.png" is looked up as
        /// "MarvelPrototype.GreenGoblin.GoblinIcon.png". The loop exists because Stream.Read may
        /// return fewer bytes than requested. A missing resource throws FileNotFoundException, and
        /// a stream that ends early throws EndOfStreamException instead of returning a partly
        /// filled buffer.
        /// </summary>
        internal static byte[] Bytes(string name)
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("MarvelPrototype.GreenGoblin." + name)) { if (s == null) throw new FileNotFoundException("Embedded Goblin resource missing: " + name); byte[] b = new byte[s.Length]; int n = 0; while (n < b.Length) { int r = s.Read(b, n, b.Length - n); if (r <= 0) break; n += r; } if (n != b.Length) throw new EndOfStreamException(name); return b; }
        }

        internal static Sprite Icon(string file)
        {
            Sprite sprite;
            // Unity's bool conversion is false for a destroyed object, so an entry whose sprite
            // was destroyed elsewhere is rebuilt and overwritten.
            if (icons.TryGetValue(file, out sprite) && sprite) return sprite;
            // The 2×2 size is a placeholder; LoadImage resizes the texture to the decoded image,
            // and its true argument drops the CPU-side copy after upload.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // The empty texture is destroyed before throwing so a bad image does not leave an
            // orphaned texture.
            if (!ImageConversion.LoadImage(texture, Bytes(file), true)) { UnityEngine.Object.Destroy(texture); throw new IOException("Invalid icon " + file); }
            texture.wrapMode = TextureWrapMode.Clamp;
            // The rect spans the whole image, the pivot is centred, and the sprite uses 100 pixels
            // per world unit.
            sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = "Marvel_Menu_" + file;
            icons[file] = sprite;
            return sprite;
        }

        internal static Sprite Icon()
        {
            if (icon) return icon;
            var texture=new Texture2D(2,2,TextureFormat.RGBA32,false);
            if(!ImageConversion.LoadImage(texture,Bytes("GoblinIcon.png"),true)){UnityEngine.Object.Destroy(texture);throw new IOException("Invalid Goblin icon");}
            texture.name="Goblin_Menu_Icon";
            texture.wrapMode=TextureWrapMode.Clamp;
            icon = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f), 100f); icon.name = "Goblin_Menu_Icon"; return icon;
        }

        internal static Material Glow()
        {
            if(glow)return glow;
            // Shaders are tried in order, and the first one Shader.Find returns is used.
            glow=new Material(Shader.Find("Legacy Shaders/Particles/Additive")??Shader.Find("Particles/Additive")??Shader.Find("Sprites/Default")??Shader.Find("Unlit/Color"));
            glow.name="Goblin_Glow";
            var t=new Texture2D(64,64,TextureFormat.RGBA32,false);t.name="Goblin_Soft";t.wrapMode=TextureWrapMode.Clamp;
            var pixels=new Color32[4096];
            // Each pixel's distance from the centre (31.5, 31.5) is divided by 31.5 and clamped to
            // 1, and alpha is 255·(1−d)^2.2. A pixel at half radius gets 255·0.5^2.2 ≈ 55, and
            // corners, where d clamps to 1, get 0. This gives a white disc that fades out softly.
            // The index y*64+x matches the row-major layout SetPixels32 expects.
            for(int y=0;y<64;y++)for(int x=0;x<64;x++){float d=Mathf.Clamp01(new Vector2(x-31.5f,y-31.5f).magnitude/31.5f);byte a=(byte)(255*Mathf.Pow(1-d,2.2f));pixels[y*64+x]=new Color32(255,255,255,a);}
            // Apply(false, true) uploads without mipmaps and makes the texture non-readable.
            t.SetPixels32(pixels);t.Apply(false,true);soft=t;glow.mainTexture=t;return glow;
        }

        internal static void Release()
        {
            GoblinPack.Release();
            TexturedPack.Release();
            // Each sprite's texture is read before the sprite is destroyed, because the texture
            // cannot be reached once the sprite is gone.
            foreach(Sprite s in icons.Values){if(s){Texture2D t=s.texture;UnityEngine.Object.Destroy(s);if(t)UnityEngine.Object.Destroy(t);}}
            icons.Clear();
            if(icon){Texture2D t=icon.texture;UnityEngine.Object.Destroy(icon);if(t)UnityEngine.Object.Destroy(t);icon=null;}
            if(glow){UnityEngine.Object.Destroy(glow);glow=null;}
            if(soft){UnityEngine.Object.Destroy(soft);soft=null;}
        }
    }

    /// <summary>
    /// Parses an "MPKT" mesh file into named double-sided meshes that share one textured material.
    /// The cache key is only the resource name, so a later Get with different texture names returns
    /// the pack first loaded under that name.
    /// </summary>
    internal sealed class TexturedPack
    {
        private static readonly Dictionary<string, TexturedPack> packs = new Dictionary<string, TexturedPack>();
        private readonly Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();
        private readonly List<Texture2D> textures = new List<Texture2D>();
        internal Material Material;
        internal static TexturedPack Get(string resource, string baseTexture, string metalTexture)
        { TexturedPack p; if(packs.TryGetValue(resource,out p))return p; p=new TexturedPack(); p.Load(resource,baseTexture,metalTexture); packs[resource]=p; return p; }
        /// <summary>
        /// The linear flag is passed true for the metallic map and false for the base colour.
        /// Apply(true, true) builds mipmaps and frees the CPU copy, and every texture is recorded
        /// in textures so Release can destroy it.
        /// </summary>
        private Texture2D Tex(string name,bool linear){Texture2D t=new Texture2D(2,2,TextureFormat.RGBA32,true,linear);if(!ImageConversion.LoadImage(t,GoblinAssets.Bytes(name),false)){UnityEngine.Object.Destroy(t);throw new IOException("Invalid texture "+name);}t.name="Ock_"+name;t.wrapMode=TextureWrapMode.Repeat;t.Apply(true,true);textures.Add(t);return t;}
        private void Load(string resource,string baseTexture,string metalTexture)
        {
            Shader shader=Shader.Find("Standard")??Shader.Find("Legacy Shaders/Diffuse"); if(!shader)throw new InvalidOperationException("Ock shader unavailable");
            Material=new Material(shader){name="Ock_Tentacle"};
            Material.mainTexture=Tex(baseTexture,false);
            // The metallic map is set only when the chosen shader has that property, so the Legacy
            // Diffuse fallback gets just the base texture.
            if(Material.HasProperty("_MetallicGlossMap")){Material.SetTexture("_MetallicGlossMap",Tex(metalTexture,true));Material.EnableKeyword("_METALLICGLOSSMAP");}
            if(Material.HasProperty("_GlossMapScale"))Material.SetFloat("_GlossMapScale",.8f);
            // Layout: "MPKT", an int32 part count from 1 to 64, then for each part an int32 name
            // length from 1 to 64 plus a UTF-8 name, an int32 vertex count from 3 to 65000 and an
            // int32 face count from 1 to 60000. Next come eight floats per vertex (position,
            // normal, uv) and three int32 indices per face.
            using(BinaryReader r=new BinaryReader(new MemoryStream(GoblinAssets.Bytes(resource)))){
                if(new string(r.ReadChars(4))!="MPKT")throw new InvalidDataException(resource+" header");
                int parts=r.ReadInt32();if(parts<1||parts>64)throw new InvalidDataException(resource+" parts");
                for(int part=0;part<parts;part++){
                    int nameBytes=r.ReadInt32();if(nameBytes<1||nameBytes>64)throw new InvalidDataException(resource+" name");
                    string name=System.Text.Encoding.UTF8.GetString(r.ReadBytes(nameBytes));
                    int vertices=r.ReadInt32();int faces=r.ReadInt32();
                    if(vertices<3||vertices>65000||faces<1||faces>60000)throw new InvalidDataException(resource+" size "+name);
                    Vector3[] originalV=new Vector3[vertices],originalN=new Vector3[vertices];Vector2[] originalUv=new Vector2[vertices];
                    // Only positions are checked for non-finite values here.
                    for(int i=0;i<vertices;i++){originalV[i]=new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle());originalN[i]=new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle());originalUv[i]=new Vector2(r.ReadSingle(),r.ReadSingle());if(!GoblinRules.Finite(originalV[i]))throw new InvalidDataException(resource+" nonfinite "+name);}
                    int[] front=new int[faces*6];
                    // Each face writes six indices: the original triangle and a reversed copy into
                    // the duplicated vertex half. With 100 vertices, face (0,1,2) becomes
                    // 0,1,2,100,102,101, so the copy faces the opposite way.
                    for(int face=0;face<faces;face++){int a=r.ReadInt32(),b=r.ReadInt32(),c=r.ReadInt32();if(a<0||b<0||c<0||a>=vertices||b>=vertices||c>=vertices)throw new InvalidDataException(resource+" face "+name);front[face*6]=a;front[face*6+1]=b;front[face*6+2]=c;front[face*6+3]=a+vertices;front[face*6+4]=c+vertices;front[face*6+5]=b+vertices;}
                    Vector3[] v=new Vector3[vertices*2],n=new Vector3[vertices*2];Vector2[] uv=new Vector2[vertices*2];
                    // The second half repeats positions and UVs but negates the normals, so back
                    // faces are lit from their own side.
                    for(int i=0;i<vertices;i++){v[i]=v[i+vertices]=originalV[i];n[i]=originalN[i];n[i+vertices]=-originalN[i];uv[i]=uv[i+vertices]=originalUv[i];}
                    // Doubling can exceed 16-bit indices. For example, 40000 vertices become 80000
                    // and switch to UInt32, while 30000 become 60000 and stay UInt16. A repeated
                    // part name overwrites the earlier mesh here.
                    Mesh mesh=new Mesh{indexFormat=v.Length>65535?UnityEngine.Rendering.IndexFormat.UInt32:UnityEngine.Rendering.IndexFormat.UInt16,name="Ock_"+name,vertices=v,normals=n,uv=uv};mesh.SetTriangles(front,0);mesh.RecalculateBounds();meshes[name]=mesh;
                }
                // Bytes left over after the last part reject the whole file.
                if(r.BaseStream.Position!=r.BaseStream.Length)throw new InvalidDataException(resource+" trailing bytes");
            }
        }
        internal Mesh Mesh(string part){Mesh m;if(!meshes.TryGetValue(part,out m))throw new KeyNotFoundException("tentacle part "+part);return m;}
        internal IEnumerable<string> Names { get { return meshes.Keys; } }
        /// <summary>
        /// SetParent with false keeps the new object's local transform values. The mesh and
        /// material are assigned as shared references, so every part made from the pack uses the
        /// same objects.
        /// </summary>
        internal Transform Part(string part,Transform parent,string objectName)
        {
            GameObject g=new GameObject(objectName);if(parent)g.transform.SetParent(parent,false);g.AddComponent<MeshFilter>().sharedMesh=Mesh(part);
            MeshRenderer r=g.AddComponent<MeshRenderer>();r.sharedMaterial=Material;r.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.On;return g.transform;
        }
        internal static void Release()
        {
            foreach(TexturedPack p in packs.Values){foreach(Mesh m in p.meshes.Values)if(m)UnityEngine.Object.Destroy(m);if(p.Material)UnityEngine.Object.Destroy(p.Material);foreach(Texture2D t in p.textures)if(t)UnityEngine.Object.Destroy(t);}packs.Clear();
        }
    }

    /// <summary>
    /// Parses an "MPK1" file into multi-material meshes, one submesh per material. The name field
    /// holds the resource name, which is used in error messages and material names.
    /// </summary>
    internal sealed class GoblinPack
    {
        private static readonly Dictionary<string, GoblinPack> packs = new Dictionary<string, GoblinPack>();
        private readonly string name;
        private readonly Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();
        internal Material[] Materials;
        private GoblinPack(string n) { name = n; }

        internal static GoblinPack Get(string resource)
        { GoblinPack p; if (packs.TryGetValue(resource, out p)) return p; p = new GoblinPack(resource); p.Load(GoblinAssets.Bytes(resource)); packs[resource] = p; return p; }

        private void Load(byte[] bytes)
        {
            Shader shader = Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse");
            if (!shader) throw new InvalidOperationException("Goblin prop shader unavailable");
            using (BinaryReader r = new BinaryReader(new MemoryStream(bytes)))
            {
                if (new string(r.ReadChars(4)) != "MPK1") throw new InvalidDataException(name + " header");
                // Layout: "MPK1", an int32 part count from 1 to 200 and an int32 material count
                // from 1 to 32. Each material is ten floats: RGBA colour, metallic, smoothness,
                // emission RGB and emission intensity. Each part has a name as in MPKT, vertex and
                // face counts, six floats per vertex (position and normal, with no UVs) and four
                // int32 per face: three indices and a material index.
                int partCount = r.ReadInt32(), materialCount = r.ReadInt32();
                if (partCount < 1 || partCount > 200 || materialCount < 1 || materialCount > 32) throw new InvalidDataException(name + " counts");
                Materials = new Material[materialCount];
                for (int ix = 0; ix < materialCount; ix++)
                {
                    Color c = new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); float metal = r.ReadSingle(), smooth = r.ReadSingle();
                    Color em = new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); float emIntensity = r.ReadSingle();
                    // For a resource "GoblinProps.bin" and index 2, the name becomes
                    // "Goblin_GoblinProps_2".
                    Material m = new Material(shader) { name = "Goblin_" + Path.GetFileNameWithoutExtension(this.name) + "_" + ix, color = c };
                    if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", Mathf.Clamp01(metal));
                    if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", Mathf.Clamp01(smooth));
                    // Emission is enabled only for positive intensity, and the colour is scaled by
                    // it, so RGB (0,1,0) at intensity 2 becomes (0,2,0).
                    if (emIntensity > 0f) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", em * emIntensity); }
                    Materials[ix] = m;
                }
                for (int part = 0; part < partCount; part++)
                {
                    int nameBytes = r.ReadInt32();
                    if (nameBytes < 1 || nameBytes > 64) throw new InvalidDataException(name + " part name");
                    string pname = System.Text.Encoding.UTF8.GetString(r.ReadBytes(nameBytes));
                    int vertices=r.ReadInt32(),faces=r.ReadInt32();
                    if(vertices<3 || vertices>65000 || faces<1 || faces>60000) throw new InvalidDataException(name + " geometry size " + pname);
                    Vector3[] v=new Vector3[vertices],n=new Vector3[vertices];
                    for(int i=0;i<vertices;i++){v[i]=new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle());n[i]=new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle());if(!GoblinRules.Finite(v[i])||!GoblinRules.Finite(n[i]))throw new InvalidDataException(name+" nonfinite "+pname);}
                    // Faces are bucketed by material index. A material that no face uses still
                    // gets an empty submesh, so submesh indices stay aligned with Materials.
                    List<int>[] groups=new List<int>[materialCount];for(int i=0;i<materialCount;i++)groups[i]=new List<int>();
                    for(int face=0;face<faces;face++){int a=r.ReadInt32(),b=r.ReadInt32(),c=r.ReadInt32(),mat=r.ReadInt32();if(a<0||b<0||c<0||a>=vertices||b>=vertices||c>=vertices||mat<0||mat>=materialCount)throw new InvalidDataException(name+" face "+pname);groups[mat].Add(a);groups[mat].Add(b);groups[mat].Add(c);}
                    // Parts whose names start with "Anchor_" keep their single-sided geometry.
                    if(!pname.StartsWith("Anchor_")){
                        Vector3[] nv=new Vector3[vertices*2],nn=new Vector3[vertices*2];
                        // Unlike TexturedPack, the back half keeps the original normals rather
                        // than negated ones.
                        for(int original=0;original<vertices;original++){nv[original]=nv[original+vertices]=v[original];nn[original]=n[original];nn[original+vertices]=n[original];}
                        for(int group=0;group<materialCount;group++){
                            List<int> g=groups[group];
                            // n1 is captured before appending so the new indices are not read
                            // again. Each triangle (a,b,c) gains (a+V, c+V, b+V), where V is the
                            // vertex count, which reverses the winding on the copy.
                            for(int i=0,n1=g.Count;i+2<n1;i+=3){g.Add(g[i]+vertices);g.Add(g[i+2]+vertices);g.Add(g[i+1]+vertices);}
                        }
                        v=nv;n=nn;
                    }
                    // subMeshCount equals materialCount so that assigning Materials in Part maps
                    // material i to submesh i.
                    Mesh mesh=new Mesh{indexFormat=v.Length>65535?UnityEngine.Rendering.IndexFormat.UInt32:UnityEngine.Rendering.IndexFormat.UInt16,name="Goblin_"+pname,vertices=v,normals=n,subMeshCount=materialCount};
                    for(int i=0;i<materialCount;i++)mesh.SetTriangles(groups[i],i);
                    mesh.RecalculateBounds();
                    // Unlike TexturedPack, a repeated part name rejects the file; the check runs
                    // after the mesh is built.
                    if(meshes.ContainsKey(pname))throw new InvalidDataException(name+" duplicate part "+pname);
                    meshes.Add(pname,mesh);
                }
                if (r.BaseStream.Position != r.BaseStream.Length) throw new InvalidDataException(name + " trailing bytes");
            }
        }

        internal bool Has(string part) { return meshes.ContainsKey(part); }
        internal Mesh Mesh(string part) { Mesh m; if(!meshes.TryGetValue(part,out m)) throw new KeyNotFoundException(name+" has no part "+part); return m; }
        /// <summary>
        /// Returns the centre of the mesh's local bounds; bounds spanning 0 to 2 on x give 1.
        /// </summary>
        internal Vector3 Anchor(string part) { return Mesh(part).bounds.center; }
        internal GameObject Part(string part, Transform parent, string objectName)
        { GameObject g = new GameObject(objectName); if (parent) g.transform.SetParent(parent, false); g.AddComponent<MeshFilter>().sharedMesh = Mesh(part); MeshRenderer mr = g.AddComponent<MeshRenderer>(); mr.sharedMaterials = Materials; return g; }
        internal static void Release()
        {
            // Clearing the cache after destroying its objects makes the next Get reload from the
            // embedded bytes.
            foreach(GoblinPack p in packs.Values){foreach(Mesh m in p.meshes.Values)if(m)UnityEngine.Object.Destroy(m);if(p.Materials!=null)foreach(Material m in p.Materials)if(m)UnityEngine.Object.Destroy(m);}packs.Clear();
        }
    }
}
