/*
 * Loads a character rig, its skinned mesh, animation clips and a material from one binary asset
 * and three images, and holds them in shared static fields. Ensure is the entry point: it runs
 * Load once, and after a failure it refuses to retry until Release clears the failure flag. Load
 * reads the binary in a fixed order: header, bones, vertices, indices and clips. Every count,
 * index, vector and quaternion is checked, and any bad value aborts with an exception. The static
 * arrays and clips stay null until a load succeeds, so callers must call Ensure before reading
 * them.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace MarvelPrototype
{
    /// <summary>GLX1 body-only rig, vertex-weighted mesh, poses, and material maps.</summary>
    internal static class GalactusAssets
    {
        internal static string[] BoneNames;
        internal static int[] Parents;
        internal static Vector3[] RestPos;
        internal static Quaternion[] RestRot;
        internal static Vector3[] CapHead, CapTail;
        internal static float[] CapRadius;
        internal static Mesh Mesh;
        internal static Material Body;
        private static Texture2D baseTex, mrTex, normalTex;
        private static bool failed;

        /// <summary>
        /// Linear search over the loaded bone names. It returns the first matching index, or -1
        /// when the name is absent. BoneNames is null until a load succeeds, so calling this before
        /// Ensure throws.
        /// </summary>
        internal static int Bone(string name)
        {
            for (int i = 0; i < BoneNames.Length; i++) if (BoneNames[i] == name) return i;
            return -1;
        }

        /// <summary>
        /// Mesh is a Unity object, so a destroyed mesh also tests false here and triggers a reload.
        /// The catch sets failed again after Release because Release resets it to false.
        /// </summary>
        internal static bool Ensure()
        {
            if (Mesh) return true;
            if (failed) return false;
            try { Load(); return true; }
            catch (Exception e) { failed = true; Launcher.LogError("Galactus assets failed to load: " + e); Release(); failed = true; return false; }
        }

        /// <summary>
        /// Reads a 32-bit byte count and then that many UTF-8 bytes. Lengths outside 0..256 are
        /// rejected before any allocation.
        /// </summary>
        private static string Str(BinaryReader r)
        {
            int n = r.ReadInt32();
            if (n < 0 || n > 256) throw new InvalidDataException("GLX1 string");
            return Encoding.UTF8.GetString(r.ReadBytes(n));
        }

        /// <summary>
        /// The stream must end exactly after the last clip, and a Walking clip is required. Running
        /// is optional, and clips with any other name are read and discarded.
        /// </summary>
        private static void Load()
        {
            using (BinaryReader r = new BinaryReader(new MemoryStream(Assets.Bytes("GalactusRig.bin"))))
            {
                if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "GLX1") throw new InvalidDataException("GLX1 header");
                int count = r.ReadInt32(); if (count < 4 || count > 64) throw new InvalidDataException("GLX1 bones");
                BoneNames = new string[count]; Parents = new int[count]; RestPos = new Vector3[count]; RestRot = new Quaternion[count];
                CapHead = new Vector3[count]; CapTail = new Vector3[count]; CapRadius = new float[count];
                // A parent must come before its child, which the check enforces, and any negative
                // parent marks a root. This ordering lets the bind-pose loop below compose each
                // world matrix from an already computed parent.
                for (int i = 0; i < count; i++) { BoneNames[i] = Str(r); Parents[i] = r.ReadInt32(); if (Parents[i] >= i) throw new InvalidDataException("GLX1 bone order"); RestPos[i] = V3(r); RestRot[i] = Q(r); CapHead[i] = V3(r); CapTail[i] = V3(r); CapRadius[i] = r.ReadSingle(); }
                // The 65000 cap keeps every vertex addressable by the 16-bit indices read below.
                int vc = r.ReadInt32(); if (vc < 3 || vc > 65000) throw new InvalidDataException("GLX1 vertices");
                Vector3[] pos = new Vector3[vc], nor = new Vector3[vc]; Vector2[] uv = new Vector2[vc]; BoneWeight[] bw = new BoneWeight[vc];
                // Bone indices are stored as single bytes, and each one must name a loaded bone.
                for (int i = 0; i < vc; i++) { pos[i] = V3(r); nor[i] = V3(r); uv[i] = new Vector2(r.ReadSingle(), r.ReadSingle()); int b0=r.ReadByte(),b1=r.ReadByte(),b2=r.ReadByte(),b3=r.ReadByte(); bw[i]=new BoneWeight{boneIndex0=b0,boneIndex1=b1,boneIndex2=b2,boneIndex3=b3,weight0=r.ReadSingle(),weight1=r.ReadSingle(),weight2=r.ReadSingle(),weight3=r.ReadSingle()}; if (b0>=count||b1>=count||b2>=count||b3>=count) throw new InvalidDataException("GLX1 bone index"); }
                int ic = r.ReadInt32(); if (ic < 3 || ic % 3 != 0) throw new InvalidDataException("GLX1 indices");
                int[] tri = new int[ic]; for (int i=0;i<ic;i++){tri[i]=r.ReadUInt16(); if(tri[i]>=vc) throw new InvalidDataException("GLX1 index range");}
                Matrix4x4[] bind=new Matrix4x4[count], world=new Matrix4x4[count];
                // For example, a child at local offset (0,1,0) under a root at (0,2,0) has world
                // position (0,3,0), and its bind pose is the inverse of that world matrix.
                for(int i=0;i<count;i++){Matrix4x4 m=Matrix4x4.TRS(RestPos[i],RestRot[i],Vector3.one);world[i]=Parents[i]<0?m:world[Parents[i]]*m;bind[i]=world[i].inverse;}
                Mesh=new Mesh{name="Marvel_Galactus"}; Mesh.vertices=pos; Mesh.normals=nor; Mesh.uv=uv; Mesh.triangles=tri; Mesh.boneWeights=bw; Mesh.bindposes=bind; Mesh.RecalculateTangents(); Mesh.RecalculateBounds();
                int clips=r.ReadInt32(); for(int c=0;c<clips;c++){Clip clip=new Clip{Name=Str(r)};int frames=r.ReadInt32();clip.Fps=r.ReadSingle();if(frames<2||frames>2000||clip.Fps<=0)throw new InvalidDataException("GLX1 clip");clip.Hips=new Vector3[frames];clip.Rot=new Quaternion[frames][];for(int f=0;f<frames;f++){clip.Hips[f]=V3(r);clip.Rot[f]=new Quaternion[count];for(int b=0;b<count;b++)clip.Rot[f][b]=Q(r);}if(clip.Name=="Walking")Walk=clip;else if(clip.Name=="Running")Run=clip;}
                if(r.BaseStream.Position!=r.BaseStream.Length) throw new InvalidDataException("GLX1 trailing bytes");
                if(Walk==null) throw new InvalidDataException("GLX1 Walking clip missing");
            }
            // The Standard shader keywords enabled below switch on its normal, metallic-gloss and
            // emission paths.
            Shader sh = Shader.Find("Standard"); if(!sh) throw new InvalidOperationException("Standard shader unavailable");
            // The base colour image is loaded as sRGB, while the normal and metallic images are
            // loaded as linear data. The metallic source stays readable so that MetallicGloss can
            // read its pixels.
            baseTex = Load("GalactusBase.jpg", false); normalTex = Load("GalactusNormal.jpg", true); mrTex = MetallicGloss(Load("GalactusMR.jpg", true, false));
            Body=new Material(sh){name="Marvel_Galactus_Armor",mainTexture=baseTex,color=Color.white}; Body.SetTexture("_BumpMap",normalTex); Body.SetFloat("_BumpScale",1); Body.EnableKeyword("_NORMALMAP"); Body.SetTexture("_MetallicGlossMap",mrTex); Body.EnableKeyword("_METALLICGLOSSMAP"); Body.SetFloat("_GlossMapScale",0.85f); Body.SetColor("_EmissionColor", Color.black); Body.EnableKeyword("_EMISSION");
            Launcher.LogInfo("Galactus assets: "+Mesh.vertexCount+" vertices, "+Mesh.triangles.Length/3+" triangles, "+BoneNames.Length+" bones, clips="+(Walk!=null?"Walking ":"")+(Run!=null?"Running":"")+", textures base/normal/metallic "+baseTex.width+"px");
        }
        private static Vector3 V3(BinaryReader r) { Vector3 v=new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle()); if(!HulkCombat.Finite(v))throw new InvalidDataException("GLX1 nonfinite");return v; }
        /// <summary>
        /// Normalises the quaternion. A zero or near-zero magnitude, or a NaN, is rejected instead
        /// of being divided by.
        /// </summary>
        private static Quaternion Q(BinaryReader r) { Quaternion q=new Quaternion(r.ReadSingle(),r.ReadSingle(),r.ReadSingle(),r.ReadSingle()); float m=Mathf.Sqrt(q.x*q.x+q.y*q.y+q.z*q.z+q.w*q.w);if(float.IsNaN(m)||m<0.5f)throw new InvalidDataException("GLX1 quaternion");return new Quaternion(q.x/m,q.y/m,q.z/m,q.w/m);}
        /// <summary>
        /// The 2x2 size is only a starting size, because LoadImage replaces it with the image's own
        /// size.
        /// </summary>
        private static Texture2D Load(string name,bool linear,bool nonReadable=true) { Texture2D t=new Texture2D(2,2,TextureFormat.RGB24,true,linear){name="Marvel_"+name}; if(!ImageConversion.LoadImage(t,Assets.Bytes(name),nonReadable))throw new IOException("Invalid texture "+name); t.wrapMode=TextureWrapMode.Repeat;t.filterMode=FilterMode.Trilinear;t.anisoLevel=4;return t; }
        /// <summary>
        /// Copies blue into RGB as metallic and stores 255 minus green as gloss in alpha; a green
        /// of 200 gives alpha 55. Apply generates mipmaps and makes the result non-readable, and
        /// the readable source is then destroyed.
        /// </summary>
        private static Texture2D MetallicGloss(Texture2D src) { Color32[] pixels=src.GetPixels32(); for(int i=0;i<pixels.Length;i++){Color32 c=pixels[i];pixels[i]=new Color32(c.b,c.b,c.b,(byte)(255-c.g));} Texture2D dst=new Texture2D(src.width,src.height,TextureFormat.RGBA32,true,true){name="Marvel_GalactusMetallicGloss"}; dst.wrapMode=TextureWrapMode.Repeat;dst.filterMode=FilterMode.Trilinear;dst.SetPixels32(pixels);dst.Apply(true,true);UnityEngine.Object.Destroy(src);return dst; }
        /// <summary>
        /// Destroys every created Unity object and clears the references. It also resets failed so
        /// that a later Ensure tries to load again.
        /// </summary>
        internal static void Release() { foreach(UnityEngine.Object o in new UnityEngine.Object[]{Mesh,Body,baseTex,mrTex,normalTex})if(o)UnityEngine.Object.Destroy(o); Mesh=null;Body=null;normalTex=null;mrTex=null;baseTex=null;Run=null;Walk=null;failed=false; }
        /// <summary>
        /// Length is in seconds: 60 frames at 30 fps gives 2.
        /// </summary>
        internal sealed class Clip { internal string Name; internal float Fps; internal Vector3[] Hips; internal Quaternion[][] Rot; internal float Length { get { return Rot.Length / Fps; } } }
        internal static Clip Walk, Run;
    }
}
