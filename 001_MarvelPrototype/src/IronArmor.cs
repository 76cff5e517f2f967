/*
 * Builds a skinned armour overlay that rides on the suit's own skeleton and assembles itself over
 * time. The constructor fits the armour mesh to the suit and sorts its triangles by height and
 * side into eleven body regions plus one eye-lens region. It then creates one hidden renderer per
 * region and loads the named link meshes. Reveal is called repeatedly with elapsed time and grows
 * each region's triangle list from the top down; at 1.4 it hides the original skin. Eyes and
 * PowerOff retint the lenses and glow light, and Dispose destroys every object, mesh and material
 * the class created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace MarvelPrototype{
internal sealed class IronArmor:IDisposable{
 /// <summary>
 /// Every object, mesh and material created here is added to these lists so Dispose can destroy it;
 /// reveal keeps the largest elapsed time seen, and finished is set only once.
 /// </summary>
 readonly SpiderSuit suit;readonly UnitRef unit;readonly List<Region> regions=new List<Region>();readonly List<Mesh> meshes=new List<Mesh>();readonly List<GameObject> objects=new List<GameObject>();readonly List<Material> materials=new List<Material>();Material metal,eyes,gold,dark;Texture2D atlas;GameObject root;Light glow;bool finished;float reveal;Mesh complete;
 internal Dictionary<string,Mesh> Links=new Dictionary<string,Mesh>();
 /// <summary>
 /// Mount is bone 1 of the suit's skin, or null while the suit or its skin is missing.
 /// </summary>
 internal Transform Mount=>suit&&suit.Skin?suit.Skin.bones[1]:null;internal Material Gold=>gold;internal Material Dark=>dark;

 internal IronArmor(UnitRef owner,SpiderSuit original){
  unit=owner;suit=original;
  // If any step fails, the partly built state is disposed and the exception rethrown, so a failed
  // constructor leaves no objects behind.
  try{
   atlas=Assets.Texture("IronSpiderAtlas.png");Shader shader=Shader.Find("Standard")??Shader.Find("Legacy Shaders/Diffuse");WobblerWardrobe.Capture(owner);
   // When the shader supports emission, the atlas also serves as the emission map, so the metal
   // glows faintly in its own pattern.
   metal=Material(shader,"IronSpider_Nanometal",Color.white,0.32f,0.2f);metal.mainTexture=atlas;if(metal.HasProperty("_EmissionMap")){metal.EnableKeyword("_EMISSION");metal.SetTexture("_EmissionMap",atlas);metal.SetColor("_EmissionColor",new Color(.16f,.16f,.16f));}
   gold=Material(shader,"IronSpider_Waldo_Gold",new Color(.90f,.65f,.21f),.42f,.24f);dark=Material(shader,"IronSpider_Waldo_Recess",new Color(.12f,.16f,.21f),.18f,.12f);
   eyes=Material(shader,"IronSpider_LuminousLenses",new Color(.80f,.97f,1f),.2f,.75f);eyes.EnableKeyword("_EMISSION");eyes.SetColor("_EmissionColor",new Color(.28f,.80f,1f)*1.7f);
   root=new GameObject("Marvel_IronSpider_CustomArmor");root.transform.SetParent(suit.Skin.transform,false);objects.Add(root);
   // The fitted mesh supplies the vertices and skinning for every region mesh; region triangles
   // index into these same vertex arrays.
   var asset=MeshAsset.Read("IronArmor.bin");complete=suit.FitArmor(asset);meshes.Add(complete);
   var groups=Enumerable.Range(0,11).Select(_=>new List<int>()).ToArray();var eyeGroup=new List<int>();
   // Triangles are classified by the centroid of their asset-space vertices; the averaged UV is
   // used only for the lens test.
   for(int i=0;i<asset.Triangles.Length;i+=3){int a=asset.Triangles[i],b=asset.Triangles[i+1],c=asset.Triangles[i+2];Vector3 centre=(asset.Vertices[a]+asset.Vertices[b]+asset.Vertices[c])/3;Vector2 uv=(asset.UV[a]+asset.UV[b]+asset.UV[c])/3;
    // Centroid (0.10, 1.20) is not above 1.74, not wider than 0.28, and not below 1.03, but is
    // below 1.4, so it goes to group 1; centroid (0.35, 1.30) is wide and between 1.14 and 1.4, so
    // it goes to group 3.
    int group=centre.y>1.74f?10:Mathf.Abs(centre.x)>.28f?(centre.y>1.4f?2:centre.y>1.14f?3:4):centre.y<1.03f?(centre.y>.6f?5:6):centre.y<1.4f?1:0;
    // A lens triangle must be in the top band, face forward (z above 0.085) and have its UV on a
    // lens point; all others fall into their body group.
    if(centre.y>1.74f&&centre.z>.085f&&InLens(uv))eyeGroup.AddRange(new[]{a,b,c});else groups[group].AddRange(new[]{a,b,c});
   }
   // Start time for each group index; the head group 10 begins at 1.13.
   var starts=new[]{.20f,.32f,.46f,.62f,.78f,.88f,1f,1.05f,1.10f,1.10f,1.13f};
   for(int group=0;group<groups.Length;group++){
    if(groups[group].Count==0)continue;
    // Triangles are ordered by the height of their first vertex, highest first, because Reveal
    // shows a prefix of this list and the armour should build downward.
    var triangles=Enumerable.Range(0,groups[group].Count/3).OrderByDescending(i=>asset.Vertices[groups[group][i*3]].y).SelectMany(i=>new[]{groups[group][i*3],groups[group][i*3+1],groups[group][i*3+2]}).ToArray();
    Mesh m=Copy(complete,new int[0]);SkinnedMeshRenderer r=Renderer("ArmorRegion"+group,m,metal);
    regions.Add(new Region{Mesh=m,Renderer=r,Triangles=triangles,Start=starts[group]});
   }
   if(eyeGroup.Count==0)throw new InvalidDataException("Iron Spider eye mesh has no triangles.");
   Mesh eyeMesh=Copy(complete,eyeGroup.ToArray());SkinnedMeshRenderer eyeRenderer=Renderer("IronSpider_ActualEyeLenses",eyeMesh,eyes);
   // The eye region starts fully populated, but at reveal 0 its count becomes 0, so the mesh is
   // emptied; it begins at 1.18 and is complete at 1.40 (1.18 + 0.22).
   regions.Add(new Region{Mesh=eyeMesh,Renderer=eyeRenderer,Triangles=eyeGroup.ToArray(),Start=1.18f,Count=eyeGroup.Count});eyeRenderer.enabled=false;
   var lightObject=new GameObject("IronSpider_EyeGlow");lightObject.transform.SetParent(suit.Skin.bones[2],false);lightObject.transform.localPosition=Vector3.forward*.10f*unit.Scale;objects.Add(lightObject);
   // The glow stays dark until the reveal finishes.
   glow=lightObject.AddComponent<Light>();glow.type=LightType.Point;glow.range=.65f*unit.Scale;glow.intensity=0;glow.color=Color.cyan;glow.shadows=LightShadows.None;
   ReadLinks();
  }catch{Dispose();throw;}
 }

 /// <summary>
 /// Metallic and gloss are set only if the shader has those properties.
 /// </summary>
 Material Material(Shader shader,string name,Color color,float metallic,float smooth){var material=new Material(shader){name=name,color=color};if(material.HasProperty("_Metallic"))material.SetFloat("_Metallic",metallic);if(material.HasProperty("_Glossiness"))material.SetFloat("_Glossiness",smooth);WobblerCostumes.Soften(material);materials.Add(material);return material;}
 Mesh Copy(Mesh source,int[] triangles){var m=new Mesh{name="IronSpider_AssemblyRegion"};m.vertices=source.vertices;m.normals=source.normals;m.uv=source.uv;m.boneWeights=source.boneWeights;m.bindposes=source.bindposes;m.triangles=triangles;m.RecalculateBounds();meshes.Add(m);return m;}
 /// <summary>
 /// Uses the suit's bones and root bone so the region deforms with the same skeleton; it starts
 /// disabled and is registered through unit.Art.Replace.
 /// </summary>
 SkinnedMeshRenderer Renderer(string name,Mesh mesh,Material material){
  var o=new GameObject(name);o.transform.SetParent(root.transform,false);var r=o.AddComponent<SkinnedMeshRenderer>();r.sharedMesh=mesh;r.bones=suit.Skin.bones;r.rootBone=suit.Skin.rootBone;r.sharedMaterial=material;r.quality=SkinQuality.Bone2;r.updateWhenOffscreen=true;r.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.On;r.enabled=false;unit.Art.Replace(r);return r;
 }
 /// <summary>
 /// x is folded around 0.5 so both eyes match one point; the tolerance of 0.0005 admits only UVs
 /// very close to that point.
 /// </summary>
 static bool InLens(Vector2 uv){float x=Mathf.Min(uv.x,1-uv.x),y=(1-uv.y)*4;return Mathf.Abs(x-.411f)<.0005f&&Mathf.Abs(y-.53f)<.0005f;}

 internal void Reveal(float elapsed){
  reveal=Mathf.Max(reveal,elapsed);unit.Art.Use(WobblerForm.IronSpider,Mathf.Clamp01(reveal/1.4f));
  // Each region ramps from 0 to 1 over 0.22 from its Start, rounded down to whole triangles: 20
  // triangles starting at 0.20, at reveal 0.31, give amount 0.5, 10 triangles, count 30.
  foreach(var r in regions){float amount=Mathf.Clamp01((reveal-r.Start)/.22f);int count=(int)(r.Triangles.Length/3*amount)*3;
   // The mesh is rewritten only when the count changes; Count starts at −1, so the first call
   // always writes.
   if(count!=r.Count){r.Mesh.SetTriangles(r.Triangles.Take(count).ToArray(),0);r.Mesh.RecalculateBounds();r.Count=count;}r.Renderer.enabled=count>0;}
  // Dispose re-enables the skin.
  if(reveal>=1.4f&&!finished){finished=true;suit.Skin.enabled=false;}
  if(glow&&finished)glow.intensity=.22f;
 }

 internal void Eyes(bool lethal,float flash=0){
  if(unit.Art)unit.Art.Eyes(lethal,flash);
  Color actual=lethal?new Color(1,.015f,.008f):new Color(.28f,.80f,1);
  // Lethal emission is red scaled by 2.6 + 4·flash; otherwise it is cyan scaled by 1.7.
  eyes.color=lethal?new Color(1,.05f,.025f):new Color(.8f,.97f,1);eyes.SetColor("_EmissionColor",actual*(lethal?2.6f+flash*4:1.7f));
  if(glow){glow.color=actual;glow.intensity=lethal?.7f+flash*.8f:.22f;}
 }
 internal void PowerOff(){if(unit.Art)unit.Art.Eyes(false,0);eyes.SetColor("_EmissionColor",Color.black);eyes.color=new Color(.14f,.07f,.05f);if(glow)glow.intensity=0;}

 void ReadLinks(){
  // The file holds four magic chars and a count; each item has a length-prefixed UTF-8 name,
  // vertex and triangle counts, float triples, then per triangle three indices and a group of 0 or
  // 1.
  using(var reader=new BinaryReader(new MemoryStream(Assets.Bytes("WaldoMeshes.bin")))){
   if(new string(reader.ReadChars(4))!="WAL1")throw new InvalidDataException("Bad Waldo mesh asset");
   int count=reader.ReadInt32();
   for(int item=0;item<count;item++){
    string name=System.Text.Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()));int vertices=reader.ReadInt32(),triangles=reader.ReadInt32();
    var points=new Vector3[vertices];var groups=new[]{new List<int>(),new List<int>()};
    for(int i=0;i<vertices;i++)points[i]=new Vector3(reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle());
    for(int i=0;i<triangles;i++){int a=reader.ReadInt32(),b=reader.ReadInt32(),c=reader.ReadInt32(),group=reader.ReadInt32();groups[group].AddRange(new[]{a,b,c});}
    // Dictionary.Add throws if two items share a name.
    var mesh=new Mesh{name="IronSpider_Waldo_"+name};mesh.vertices=points;mesh.subMeshCount=2;for(int group=0;group<2;group++)mesh.SetTriangles(groups[group],group);mesh.RecalculateNormals();mesh.RecalculateBounds();Links.Add(name,mesh);meshes.Add(mesh);
   }
  }
 }

 sealed class Region{public SkinnedMeshRenderer Renderer;public Mesh Mesh;public int[] Triangles;public float Start;public int Count=-1;}
 public void Dispose(){if(suit&&suit.Skin)suit.Skin.enabled=true;foreach(var o in objects)if(o)UnityEngine.Object.Destroy(o);foreach(var m in meshes)if(m)UnityEngine.Object.Destroy(m);foreach(var material in materials)if(material)UnityEngine.Object.Destroy(material);if(atlas)UnityEngine.Object.Destroy(atlas);regions.Clear();objects.Clear();Links.Clear();}
}}
