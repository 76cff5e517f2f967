/*
 * Loads embedded resources from the executing assembly and turns them into textures, shared
 * materials and skinned-mesh data. The three Assets materials are created on first access and kept
 * in static fields. Release destroys them, along with the suit's texture, and nulls the fields so
 * the next access rebuilds them. MeshAsset.Read pulls a binary blob through Assets.Bytes and hands
 * it to SkinAssetData.Read. It then unpacks the flat arrays into per-vertex positions, normals,
 * UVs and two-bone weights for a fifteen-bone skeleton.
 */
using System;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MarvelPrototype
{
    internal static class Assets
    {
        private static Material suit, web, electric;
        /// <summary>
        /// Names are prefixed with "MarvelPrototype.", so "SpiderSuit.png" looks up
        /// "MarvelPrototype.SpiderSuit.png". A missing resource throws instead of returning null.
        /// </summary>
        public static byte[] Bytes(string name)
        {
            using(Stream stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("MarvelPrototype."+name))
            {
                if(stream==null)throw new FileNotFoundException("Embedded asset not found: "+name);
                byte[] bytes=new byte[stream.Length];
                int offset=0;
                // Stream.Read may return fewer bytes than requested, so the loop keeps reading
                // until the buffer is full. A zero read before that means the stream ended early.
                while(offset<bytes.Length)
                {
                    int read=stream.Read(bytes,offset,bytes.Length-offset);
                    if(read==0)throw new EndOfStreamException();
                    offset+=read;
                }
                return bytes;
            }
        }
        public static Texture2D Texture(string name)
        {
            // The 2x2 size is only a starting point, because LoadImage resizes the texture to the
            // decoded image. Its true argument marks the texture non-readable after upload.
            Texture2D tex=new Texture2D(2,2,TextureFormat.RGBA32,true);
            if(!ImageConversion.LoadImage(tex,Bytes(name),true))throw new System.IO.IOException("Invalid texture: "+name);
            tex.name="Marvel_"+name;
            tex.wrapMode=TextureWrapMode.Repeat;
            tex.filterMode=FilterMode.Bilinear;
            tex.anisoLevel=4;
            return tex;
        }
        public static Material Suit
        {
            get
            {
                // Unity's bool test also treats a destroyed material as missing, so the suit is
                // rebuilt after Release or after the object is torn down.
                if(!suit)
                {
                    Shader shader=Shader.Find("Standard")??Shader.Find("Legacy Shaders/Diffuse");
                    if(!shader)throw new InvalidOperationException("No supported suit shader found.");
                    suit=new Material(shader){name="Marvel Spider Suit",mainTexture=Texture("SpiderSuit.png"),color=Color.white};
                    // The HasProperty checks let the legacy fallback shader be used without errors
                    // when these properties are absent.
                    if(suit.HasProperty("_Glossiness"))suit.SetFloat("_Glossiness",0.06f);
                    if(suit.HasProperty("_Metallic"))suit.SetFloat("_Metallic",0f);
                }
                return suit;
            }
        }
        /// <summary>
        /// Both web materials are created together on the first call. The electric one copies the
        /// white one and changes only its tint, so charged picks between two shared instances
        /// rather than creating one.
        /// </summary>
        public static Material Web(bool charged = false)
        {
            if(!web)
            {
                web=new Material(Shader.Find("Sprites/Default")??Shader.Find("Particles/Standard Unlit")){name="Marvel White Web",mainTexture=Texture2D.whiteTexture,color=Color.white};
                electric=new Material(web){name="Marvel Electric Web",color=new Color(.45f,.82f,1,1)};
            }
            return charged?electric:web;
        }
        /// <summary>
        /// Only the suit's texture is destroyed, since the web materials use the built-in white
        /// texture.
        /// </summary>
        public static void Release()
        {
            foreach(Material m in new[]{suit,web,electric})
            {
                if(!m)continue;
                if(m==suit&&m.mainTexture)UnityEngine.Object.Destroy(m.mainTexture);
                UnityEngine.Object.Destroy(m);
            }
            electric=null;
            web=null;
            suit=null;
        }
    }

    internal sealed class MeshAsset
    {
        public string[] Names;
        public Vector3[] Rest,Vertices,Normals;
        public Vector2[] UV;
        public BoneWeight[] Weights;
        public int[] Children,Triangles;
        public static MeshAsset Read(string name="SpiderMesh.bin")
        {
            SkinAssetData data=SkinAssetData.Read(Assets.Bytes(name));
            MeshAsset asset=new MeshAsset{Names=data.Names,Children=data.Children,Rest=new Vector3[15],Vertices=new Vector3[data.Count],Normals=new Vector3[data.Count],UV=new Vector2[data.Count],Weights=new BoneWeight[data.Count],Triangles=data.Triangles};
            // Rest positions are packed three floats per bone, so bone 4 reads Rest[12..14].
            for(int b=0;b<15;b++)
                asset.Rest[b]=new Vector3(data.Rest[b*3],data.Rest[b*3+1],data.Rest[b*3+2]);
            for(int i=0;i<data.Count;i++)
            {
                // Vertex data is interleaved at eight floats per vertex: position xyz, normal xyz,
                // then uv. For example, vertex 2 starts at offset 16.
                int o=i*8;
                asset.Vertices[i]=new Vector3(data.Values[o],data.Values[o+1],data.Values[o+2]);
                asset.Normals[i]=new Vector3(data.Values[o+3],data.Values[o+4],data.Values[o+5]);
                asset.UV[i]=new Vector2(data.Values[o+6],data.Values[o+7]);
                // Every vertex is bound to exactly two bones, with the second weight the
                // complement of the first. A stored 0.7 therefore leaves 0.3 on Bone1.
                asset.Weights[i]=new BoneWeight{boneIndex0=data.Bone0[i],boneIndex1=data.Bone1[i],weight0=data.Weights[i],weight1=1f-data.Weights[i]};
            }
            return asset;
        }
    }
}
