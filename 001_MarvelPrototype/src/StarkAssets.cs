/*
 * Loads and caches the shared rendering assets for the Stark equipment. Ensure builds them once:
 * twelve palette materials textured from an atlas, named equipment meshes parsed from a binary
 * file, flat-coloured copies of the palette for equipment, and a beam material. Part calls Ensure
 * and then spawns a renderer object for a named mesh. Skin caches mesh assets read from per-name
 * files. Release destroys everything so that a later Ensure rebuilds from scratch.
 */
using System;using System.Collections.Generic;using System.IO;using System.Text;using UnityEngine;
namespace MarvelPrototype {
 internal static class StarkAssets {
  internal static Material[] Materials; internal static Material Beam;static Texture2D atlas;
  internal static Material[] EquipMaterials;internal static readonly Dictionary<string,Mesh> Equipment=new Dictionary<string,Mesh>();
  static readonly Dictionary<string,MeshAsset> skins=new Dictionary<string,MeshAsset>();
  /// <summary>
  /// The first request for a name reads name + ".bin"; later requests return the cached asset.
  /// </summary>
  internal static MeshAsset Skin(string name){MeshAsset m;if(!skins.TryGetValue(name,out m)){m=MeshAsset.Read(name+".bin");skins.Add(name,m);}return m;}
  internal static void Ensure(){
   // A non-null Materials marks the cache as built. Release sets it back to null.
   if(Materials!=null)return;Shader s=Shader.Find("Standard")??Shader.Find("Legacy Shaders/Diffuse");if(!s)throw new InvalidOperationException("Stark shader unavailable");
   // There is one colour per palette slot. Index i pairs with Materials[i], EquipMaterials[i] and
   // submesh i.
   atlas=Assets.Texture("StarkAtlas.png");Color[] colors={new Color(.72f,.125f,.145f),new Color(.90f,.68f,.27f),new Color(.435f,.1f,.12f),new Color(.188f,.208f,.24f),new Color(.52f,.9f,.99f),new Color(.855f,.67f,.51f),new Color(.188f,.13f,.114f),new Color(.17f,.18f,.215f),new Color(.95f,.95f,.89f),new Color(.067f,.078f,.102f),new Color(.635f,.695f,.725f),new Color(.545f,.368f,.125f)};
   // Slots 0 to 3, 10 and 11 get metallic 0.38. Property checks let the Legacy fallback shader
   // work.
   Materials=new Material[12];for(int i=0;i<12;i++){Materials[i]=new Material(s){name="Stark_Palette_"+i,color=Color.white,mainTexture=atlas};if(Materials[i].HasProperty("_Metallic"))Materials[i].SetFloat("_Metallic",i<=3||i==10||i==11?.38f:0);
    if(Materials[i].HasProperty("_Glossiness"))Materials[i].SetFloat("_Glossiness",i<=3?.24f:.035f);
    // Only slot 4 glows, with emission at 1.3 times its palette colour.
    if(i==4&&Materials[i].HasProperty("_EmissionColor")){Materials[i].EnableKeyword("_EMISSION");Materials[i].SetColor("_EmissionColor",colors[i]*1.3f);}
   }
   using(BinaryReader r=new BinaryReader(new MemoryStream(Assets.Bytes("StarkEquipment.bin")))) {
    // The file starts with the four characters "CAP1" followed by an int32 part count, which must
    // be between 10 and 24.
    if(new string(r.ReadChars(4))!="CAP1")throw new InvalidDataException("Stark equipment header");int count=r.ReadInt32();if(count<10||count>24)throw new InvalidDataException("Stark parts count");
    // Each part holds a UTF-8 name of 1 to 64 bytes, a vertex count of 3 to 60000 and a triangle
    // count of 1 to 20000.
    for(int p=0;p<count;p++){int len=r.ReadInt32();if(len<1||len>64)throw new InvalidDataException("Stark part name");string name=Encoding.UTF8.GetString(r.ReadBytes(len));int vc=r.ReadInt32(),tc=r.ReadInt32();if(vc<3||vc>60000||tc<1||tc>20000)throw new InvalidDataException("Stark part size");
     Vector3[] vertices=new Vector3[vc];for(int i=0;i<vc;i++)vertices[i]=new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle());List<int>[] faces=new List<int>[12];for(int i=0;i<12;i++)faces[i]=new List<int>();
     // Each triangle is three vertex indices plus a palette slot from 0 to 11, grouped into that
     // slot's submesh. Example: (0,1,2,4) joins submesh 4.
     for(int i=0;i<tc;i++){int a=r.ReadInt32(),b=r.ReadInt32(),c=r.ReadInt32(),m=r.ReadInt32();if(a<0||b<0||c<0||a>=vc||b>=vc||c>=vc||m<0||m>=12)throw new InvalidDataException("Stark face");faces[m].AddRange(new[]{a,b,c});}
     // Dictionary.Add throws if two parts share a name.
     Mesh mesh=new Mesh{name="Stark_"+name};mesh.vertices=vertices;mesh.subMeshCount=12;for(int i=0;i<12;i++)mesh.SetTriangles(faces[i],i);mesh.RecalculateNormals();mesh.RecalculateBounds();Equipment.Add(name,mesh);
    }
   }
   // Equipment copies drop the atlas and tint with the palette colour instead.
   EquipMaterials=new Material[12];for(int i=0;i<12;i++){EquipMaterials[i]=new Material(Materials[i]){mainTexture=null,color=colors[i],name="Stark_EquipmentPalette_"+i};WobblerCostumes.Soften(EquipMaterials[i]);}
   Beam=new Material(Shader.Find("Sprites/Default")??s){name="Stark_EnergyTrace",color=new Color(.56f,.9f,1f,.9f)};
  }
  /// <summary>
  /// An unknown name throws KeyNotFoundException. Every part shares one EquipMaterials array.
  /// </summary>
  internal static GameObject Part(string name,Transform parent=null){Ensure();GameObject o=new GameObject("Marvel_Stark_"+name);if(parent)o.transform.SetParent(parent,false);
   o.AddComponent<MeshFilter>().sharedMesh=Equipment[name];o.AddComponent<MeshRenderer>().sharedMaterials=EquipMaterials;return o;}
  /// <summary>
  /// Skins are only un-cached here, not destroyed.
  /// </summary>
  internal static void Release(){foreach(Mesh m in Equipment.Values)if(m)UnityEngine.Object.Destroy(m);Equipment.Clear();skins.Clear();if(Materials!=null){foreach(Material m in Materials)if(m)UnityEngine.Object.Destroy(m);}if(EquipMaterials!=null)foreach(Material m in EquipMaterials)if(m)UnityEngine.Object.Destroy(m);EquipMaterials=null;Materials=null;if(Beam)UnityEngine.Object.Destroy(Beam);if(atlas)UnityEngine.Object.Destroy(atlas);Beam=null;atlas=null;}
 }
}
