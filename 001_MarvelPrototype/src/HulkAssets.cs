/*
 * Loads and caches the shared Hulk art, then builds a morphing look for each unit on top of it.
 * The shared art is mesh assets read from .bin files, eight palette materials over one atlas, and
 * a faceted rock mesh. HulkVisual.Build checks each Banner/Hulk mesh pair and gives the unit its
 * own skin material. It then creates one skinned mesh per body or clothing part through
 * HulkVisualRig and stores the Banner-to-Hulk difference as five blend shapes per mesh. Reveal,
 * fed the elapsed transformation time, sets blend weights, skin tint and which clothing shows.
 * LateUpdate plays the corpse reversion and steps the rig every frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MarvelPrototype
{
/// <summary>
/// Ensure returns as soon as Materials is set, so nothing is rebuilt until Release nulls it. It
/// throws if neither shader is found. Form reads name+".bin" once per name and serves later calls
/// from the dictionary until Release clears it. Rock gives each of its 16 triangles three vertices
/// of its own, so normals stay flat per face. A triangle whose normal points against its centroid
/// has two corners swapped, which makes every face wind outward from the origin. RockObject always
/// shares ChunkMesh, so destroying the object leaves the mesh alive.
/// </summary>
internal static class HulkAssets{internal static Material[] Materials;internal static Mesh ChunkMesh;internal static Mesh DustMesh;static Texture2D atlas;static readonly Dictionary<string,MeshAsset> meshes=new Dictionary<string,MeshAsset>();internal static MeshAsset Form(string name){MeshAsset a;if(!meshes.TryGetValue(name,out a)){a=MeshAsset.Read(name+".bin");meshes.Add(name,a);}return a;}internal static void Ensure(){if(Materials!=null)return;Shader shader=Shader.Find("Standard")??Shader.Find("Legacy Shaders/Diffuse");if(!shader)throw new InvalidOperationException("Hulk material shader unavailable");atlas=Assets.Texture("HulkAtlas.png");Materials=new Material[8];for(int i=0;i<8;i++){Materials[i]=new Material(shader){name="Banner_Hulk_Palette_"+i,mainTexture=atlas,color=Color.white};if(Materials[i].HasProperty("_Glossiness"))Materials[i].SetFloat("_Glossiness",.035f);}ChunkMesh=Rock("Hulk_GroundChunk",1);DustMesh=Rock("Hulk_DustFacet",.3f);}static Mesh Rock(string name,float irregular){Vector3[]p=new[]{new Vector3(-.8f,-.28f,-.51f),new Vector3(.72f,-.32f,-.6f),new Vector3(.92f,-.21f,.38f),new Vector3(-.61f,-.3f,.7f),new Vector3(-.64f,.39f,-.4f),new Vector3(.51f,.48f,-.37f),new Vector3(.57f,.55f,.49f),new Vector3(-.52f,.41f,.43f),new Vector3(0,.69f,.05f),new Vector3(0,-.48f,0)};int[]tri={0,1,4,1,5,4,1,2,5,2,6,5,2,3,6,3,7,6,3,0,7,0,4,7,4,5,8,5,6,8,6,7,8,7,4,8,1,0,9,2,1,9,3,2,9,0,3,9};Vector3[]vertices=new Vector3[tri.Length];int[]indices=new int[tri.Length];for(int i=0;i<tri.Length;i+=3){Vector3 a=p[tri[i]],b=p[tri[i+1]],c=p[tri[i+2]];if(Vector3.Dot(Vector3.Cross(b-a,c-a),(a+b+c)/3)<0){Vector3 t=b;b=c;c=t;}vertices[i]=a;vertices[i+1]=b;vertices[i+2]=c;indices[i]=i;indices[i+1]=i+1;indices[i+2]=i+2;}Mesh m=new Mesh{name=name,vertices=vertices,triangles=indices};m.RecalculateNormals();m.RecalculateBounds();return m;}internal static GameObject RockObject(string name,Material material,Transform parent=null){Ensure();GameObject o=new GameObject(name);if(parent)o.transform.SetParent(parent,false);o.AddComponent<MeshFilter>().sharedMesh=ChunkMesh;o.AddComponent<MeshRenderer>().sharedMaterial=material;return o;}internal static void Release(){if(Materials!=null)foreach(Material m in Materials)if(m)UnityEngine.Object.Destroy(m);Materials=null;if(atlas)UnityEngine.Object.Destroy(atlas);if(ChunkMesh)UnityEngine.Object.Destroy(ChunkMesh);if(DustMesh)UnityEngine.Object.Destroy(DustMesh);atlas=null;DustMesh=null;ChunkMesh=null;meshes.Clear();}}
    /// <summary>
    /// Owns the cloned part meshes and one skin material copy; the other slots of its material
    /// array stay shared with HulkAssets.
    /// </summary>
    [UnityEngine.DefaultExecutionOrder(50)]
    public sealed class HulkVisual:MonoBehaviour{internal UnitRef Owner;Material skin;Material[] materials;int clothing=-1;float baseScale,corpseAt=-1f;readonly Dictionary<string,SkinnedMeshRenderer>forms=new Dictionary<string,SkinnedMeshRenderer>();readonly List<Mesh>owned=new List<Mesh>();internal HulkVisualRig Rig;HulkMotor corpseMotor;float corpseGrowth;bool corpsePending;
        /// <summary>
        /// All six pairs are checked before any field is set, so a vertex-count mismatch throws
        /// without leaving a half-built visual; Prepare's per-index deltas rely on the counts
        /// matching.
        /// </summary>
        internal void Build(UnitRef unit){foreach(string name in new[]{"Body","Shirt","TornShirt","Pants","RippedPants","Shoes"}){MeshAsset banner=HulkAssets.Form("Banner"+name),hulk=HulkAssets.Form("Hulk"+name);if(banner.Vertices.Length!=hulk.Vertices.Length)throw new InvalidOperationException("Hulk morph pair mismatch: "+name);}
            // Slot 0 becomes a private copy so the tint set in Reveal changes only this unit.
            Owner=unit;baseScale=unit.Scale;HulkAssets.Ensure();materials=(Material[])HulkAssets.Materials.Clone();skin=new Material(materials[0]){name="Hulk_PerUnit_SkinMorph"};materials[0]=skin;
            // Meshes go into owned for OnDestroy; Prepare registers each renderer in forms before
            // the unit's art takes them.
            Rig=new HulkVisualRig(unit,HulkAssets.Form("BannerBody"));foreach(string name in new[]{"Body","Shirt","TornShirt","Pants","RippedPants","Shoes"}){Mesh mesh=Rig.Mesh(HulkAssets.Form("Banner"+name),"Hulk_"+name);owned.Add(mesh);SkinnedMeshRenderer view=Rig.Renderer(mesh,name);Prepare(name,view,mesh);}foreach(SkinnedMeshRenderer view in forms.Values)unit.Art.Replace(view);
            // Because clothing is still -1, this first Reveal sets the starting renderer
            // visibility without rip effects.
            unit.Art.Use(WobblerForm.Banner,1);Reveal(0,false);Rig.Commit();
        }
        void Prepare(string name,SkinnedMeshRenderer renderer,Mesh mesh){
            MeshAsset banner=HulkAssets.Form("Banner"+name),target=HulkAssets.Form("Hulk"+name);Vector3[]bp=mesh.vertices,bn=mesh.normals;Vector3[]tp=target.Vertices,tn=target.Normals;Rig.FootMorph(renderer,target);
            // Each shape holds deltas only for vertices whose dominant bone (boneIndex0 when its
            // weight exceeds .5, else boneIndex1) maps to that part. Every vertex lands in exactly
            // one part, so all five at 100 reach the full target.
            for(int part=0;part<5;part++){Vector3[]dp=new Vector3[bp.Length],dn=new Vector3[bp.Length];for(int i=0;i<bp.Length;i++){BoneWeight w=banner.Weights[i];if(Group(w.weight0>.5f?w.boneIndex0:w.boneIndex1,banner.Vertices[i])==part){dp[i]=tp[i]-bp[i];dn[i]=tn[i]-bn[i];}}mesh.AddBlendShapeFrame("Hulk_Anatomy_"+part,100,dp,dn,new Vector3[bp.Length]);}
            // Triangles are split by the U of their first corner: u=.3 gives floor(2.4)=2, and the
            // clamp sends u=1 (8) to 7, so each band draws with the matching palette slot.
            var groups=new List<int>[8];for(int i=0;i<8;i++)groups[i]=new List<int>();for(int i=0;i<banner.Triangles.Length;i+=3){int group=Mathf.Clamp(Mathf.FloorToInt(banner.UV[banner.Triangles[i]].x*8),0,7);groups[group].Add(banner.Triangles[i]);groups[group].Add(banner.Triangles[i+1]);groups[group].Add(banner.Triangles[i+2]);}
            // Bounds take in every target position plus .15, so culling does not use the smaller
            // rest shape.
            mesh.subMeshCount=8;for(int i=0;i<8;i++)mesh.SetTriangles(groups[i],i);Bounds bounds=mesh.bounds;foreach(Vector3 p in tp)bounds.Encapsulate(p);bounds.Expand(.15f);mesh.bounds=bounds;renderer.sharedMaterials=materials;forms.Add(name,renderer);
        }
        /// <summary>
        /// Bone 2 gives part 4, bones 3–8 part 0, bone 0 or 9 and up part 3; bone 1 splits by
        /// height, above 1.64 part 1, otherwise part 2.
        /// </summary>
        static int Group(int bone,Vector3 p){if(bone==2)return 4;if(bone>=3&&bone<=8)return 0;if(bone>=9||bone==0)return 3;return p.y>1.64f?1:2;}
        internal void BindMotor(HulkMotor physical){Rig.Bind(physical);}
        /// <summary>
        /// Growth is captured when the reversion is queued.
        /// </summary>
        internal void BeginDeathReturn(HulkMotor motor){if(corpsePending||corpseDone||motor==null)return;corpseMotor=motor;corpseGrowth=motor.Growth;corpsePending=true;Launcher.LogInfo("Hulk final death: torn Banner corpse reversion queued; unit="+(Owner!=null?Owner.Id:0));}
        bool corpseDone;
        void LateUpdate(){
            // corpseAt is stamped on the first frame the unit is seen dead, so the curve starts
            // there, not at the queue call.
            if(corpsePending&&Owner!=null&&Owner.Unit&&!Owner.Alive){
                if(corpseAt<0)corpseAt=Time.time;float value=HulkAppearanceRules.DeathAt(Time.time-corpseAt);corpseMotor.ReturnCorpse(value,corpseGrowth);if(Owner.Art)Owner.Art.HulkCorpse(value);
                // The final values are forced to exactly 1 once; corpseDone then blocks any new
                // queue.
                if(value>=.9999f){corpseMotor.ReturnCorpse(1,corpseGrowth);if(Owner.Art)Owner.Art.HulkCorpse(1);corpsePending=false;corpseDone=true;corpseMotor=null;Launcher.LogInfo("Hulk corpse returned to torn Banner; native death retained; unit="+Owner.Id);}
            }
            if(Rig!=null)Rig.Step();
        }
        /// <summary>
        /// Weights and tint follow elapsed on every call; renderer swaps and rip effects run only
        /// on a clothing state change.
        /// </summary>
        internal void Reveal(float elapsed,bool effects=true){
            if(Rig==null)return;Rig.Morph(elapsed);Owner.Art.HulkTransform(elapsed);
            foreach(SkinnedMeshRenderer view in forms.Values){if(!view)continue;for(int part=0;part<5;part++)view.SetBlendShapeWeight(part,100*HulkRules.PartAt(part,elapsed));}
            skin.color=Color.Lerp(Color.white,new Color(.45f,.8882682f,.46478873f),HulkRules.Smooth(elapsed,.8f,1.3f));
            int state=HulkRules.ClothingAt(elapsed);
            if(state==clothing)return;
            // Effects fire only when moving to a later state after the first call, and only in
            // battle.
            if(effects&&clothing>=0&&state>clothing&&Owner!=null&&World.InBattle){HulkEffects.Cloth(Owner.Torso?Owner.Torso.position:Owner.Position,new Color(.37f,.49f,.57f),baseScale*HulkRules.GrowthAt(elapsed));HulkAudio.Play(HulkSound.Rip,Owner.Position,.6f);}
            // State 0 shows shirt, pants and shoes; state 1 the torn shirt and pants; state 2 or
            // more only the ripped pants.
            clothing=state;((Renderer)forms["Shirt"]).enabled=state==0;((Renderer)forms["TornShirt"]).enabled=state==1;((Renderer)forms["Pants"]).enabled=state<2;((Renderer)forms["RippedPants"]).enabled=state>=2;((Renderer)forms["Shoes"]).enabled=state==0;
        }
        internal Vector3 Hand(bool left){return Rig==null?Owner.Position:Rig.Hand(left);}
        /// <summary>
        /// Shared palette materials are not destroyed here; HulkAssets.Release handles them.
        /// </summary>
        void OnDestroy(){if(Rig!=null)Rig.Dispose();Rig=null;foreach(Mesh mesh in owned)if(mesh)UnityEngine.Object.Destroy(mesh);owned.Clear();forms.Clear();if(skin)UnityEngine.Object.Destroy(skin);}
    }
    /// <summary>
    /// Wraps PhysicalSkinRig, adding the motor binding and scaling two Step arguments by part 1's
    /// morph amount.
    /// </summary>
    internal sealed class HulkVisualRig
    {
        readonly PhysicalSkinRig skin;

        internal Transform[] Bones { get { return skin.Bones; } }
        internal GameObject Root { get { return skin.Root; } }

        HulkMotor motor;
        float bulk;

        internal HulkVisualRig(UnitRef unit, MeshAsset rest)
        {
            skin = new PhysicalSkinRig(unit, rest, "BannerHulk") { CoherentBody = true };
        }

        internal Mesh Mesh(MeshAsset asset, string name)
        {
            return skin.Mesh(asset, name);
        }

        internal SkinnedMeshRenderer Renderer(Mesh mesh, string name)
        {
            return skin.Renderer(mesh, name);
        }

        internal void FootMorph(SkinnedMeshRenderer view, MeshAsset target)
        {
            skin.FootMorph(view, target, 3);
        }

        internal void Commit()
        {
            skin.Commit(true);
        }

        internal void Bind(HulkMotor physical)
        {
            motor = physical;
            skin.Bind(motor.Torso, motor.Head, motor.Left, motor.Right, motor.FootL, motor.FootR);
        }

        internal void Morph(float elapsed)
        {
            // Reveal refreshes this on every call.
            bulk = HulkRules.PartAt(1, elapsed);
        }

        internal Vector3 Hand(bool left)
        {
            return skin.Hand(left);
        }

        internal void Step()
        {
            // Nothing moves until Bind supplies a motor; with bulk .5 the last two arguments are
            // .05 and .0175.
            if (motor != null) skin.Step(motor.Size, motor.Growth, .1f * bulk, .035f * bulk);
        }

        internal void Dispose()
        {
            skin.Dispose();
        }
    }
    }
