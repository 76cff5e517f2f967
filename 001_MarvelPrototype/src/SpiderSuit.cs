/*
 * Builds a skinned replacement mesh for a unit and hides the unit's own renderers. The asset's
 * fifteen authored bones are mapped onto the unit's rig, using native bones where found and new
 * anchor transforms where not. Each vertex is then carried from the authored rest pose onto that
 * rig. Build is BuildVariant with the default asset, material and character. The fitted per-bone
 * positions, rotations and ratios are kept so FitArmor can later shape another asset onto the same
 * rig and bind poses. LateUpdate re-aims the shoulder anchors and keeps native renderers off, and
 * OnDestroy restores their states and destroys everything the build created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MarvelPrototype
{
    public sealed class SpiderSuit : MonoBehaviour
    {
        /// <summary>
        /// The default asset is read once on the first build and then shared by every suit.
        /// </summary>
        private static MeshAsset source;
        private readonly List<GameObject> helpers = new List<GameObject>();
        private readonly Transform[] shoulders=new Transform[2], elbows=new Transform[2], wrists=new Transform[2];
        private readonly bool[] guidedElbow=new bool[2];
        private readonly Vector3[] initialArm=new Vector3[2];
        private readonly Quaternion[] initialShoulderRotation=new Quaternion[2];
        private Renderer[] hidden;
        private bool[] hiddenState;
        private LODGroup[] lods;
        private bool[] lodState;
        private Mesh mesh;
        private GameObject model;
        private float modelScale;
        public bool Built { get; private set; }
        internal SkinnedMeshRenderer Skin;
        private Vector3[] fitPositions;
        private Quaternion[] fitRotations;
        private float[] fitRatios;
        /// <summary>
        /// This needs a completed BuildVariant, since it reads the fit arrays, model and mesh. It
        /// expects the same fifteen-bone indexing, so its vertices land where a build of this asset
        /// would put them and reuse the mesh's bind poses.
        /// </summary>
        internal Mesh FitArmor(MeshAsset asset)
        {
            Vector3[] vertices=new Vector3[asset.Vertices.Length];
            Vector3[] normals=new Vector3[vertices.Length];
            for(int i=0;i<vertices.Length;i++)
            {
                BoneWeight w=asset.Weights[i];
                int a=w.boneIndex0,b=w.boneIndex1;
                Vector3 v=asset.Vertices[i];
                // Each bone's term takes the vertex offset from that bone's rest position, rotates
                // and scales it into the fitted frame, and adds the fitted bone position. The two
                // terms are then blended by the vertex weights.
                Vector3 seamFree=(fitPositions[a]+fitRotations[a]*(v-asset.Rest[a])*fitRatios[a])*w.weight0+(fitPositions[b]+fitRotations[b]*(v-asset.Rest[b])*fitRatios[b])*w.weight1;
                vertices[i]=model.transform.InverseTransformPoint(seamFree);
                normals[i]=model.transform.InverseTransformDirection(fitRotations[a]*asset.Normals[i]*w.weight0+fitRotations[b]*asset.Normals[i]*w.weight1).normalized;
            }
            Mesh fit=new Mesh{name="IronSpider_SegmentedArmor",vertices=vertices,normals=normals,uv=asset.UV,boneWeights=asset.Weights,bindposes=mesh.bindposes,triangles=asset.Triangles};
            fit.RecalculateBounds();
            return fit;
        }
        internal void Build(UnitRef u)
        {
            BuildVariant(u,null,null,"SpiderMan");
        }

        internal void BuildVariant(UnitRef u,MeshAsset variant,Material material,string character)
        {
            // Later calls do nothing once a suit has been built on this component.
            if(Built)return;
            WobblerWardrobe wardrobe=WobblerWardrobe.Capture(u);
            if(source==null)source=MeshAsset.Read();
            MeshAsset asset=variant??source;
            Vector3 worldUp=Vector3.up;
            Vector3 forward=u.Forward;
            // A near-zero forward falls back to world forward, so LookRotation always gets a
            // usable direction.
            if(forward.sqrMagnitude<0.1f)forward=Vector3.forward;
            Quaternion basis=Quaternion.LookRotation(forward,worldUp);
            // The fill below places waist, torso and head at 0 to 2, the left shoulder, elbow and
            // wrist at 3 to 5, and the right arm at 6 to 8. The left thigh, knee and ankle go at 9
            // to 11 and the right leg at 12 to 14.
            Transform[] avatar=new Transform[15];
            avatar[0]=u.Bone("M_Waist")??u.Hip;
            avatar[1]=u.Bone("M_Torso")??u.Torso;
            avatar[2]=u.Bone("M_Head")??u.Head;
            if(!avatar[0]||!avatar[1]||!avatar[2])throw new InvalidOperationException("Spider suit requires a humanoid TABS rig.");
            float scale=u.Scale;
            modelScale=scale;
            Transform upperTorso=avatar[1];
            Transform fullHead=avatar[2];
            // Torso and head anchors sit at the authored offsets from the waist, scaled to the
            // unit, but are parented to the native bones so they follow them.
            avatar[1]=Anchor("SuitTorso",upperTorso,avatar[0].position+basis*(asset.Rest[1]-asset.Rest[0])*scale);
            avatar[2]=Anchor("ShortNeckHead",fullHead,avatar[1].position+basis*(asset.Rest[2]-asset.Rest[1])*scale);
            for(int i=0;i<2;i++)
            {
                bool left=i==0;
                string side=left?"Left":"Right";
                float x=left?-1f:1f;
                int shoulder=left?3:6;
                int hip=left?9:12;
                avatar[shoulder]=Anchor("SuitShoulder"+side,avatar[1],avatar[1].position+basis*(asset.Rest[shoulder]-asset.Rest[1])*scale);
                avatar[shoulder+2]=u.Hand(left)??u.Bone("M_Wrist_"+side);
                // With no hand bone, the wrist anchor goes at a fixed scaled offset outward and
                // below the shoulder.
                if(!avatar[shoulder+2])avatar[shoulder+2]=Anchor("Wrist"+side,avatar[1],avatar[shoulder].position+basis*new Vector3(x*0.4f,-0.5f,0)*scale);
                Transform elbow=u.Bone("M_Elbow_"+side,"Elbow"+side,left?"elbowLeft":"elbowRight");
                Vector3 shoulderPoint=avatar[shoulder].position;
                Vector3 wristPoint=avatar[shoulder+2].position;
                float armLength=Vector3.Distance(shoulderPoint,wristPoint);
                // The elbow fraction is the shoulder-to-elbow distance over arm length. With a 0.6
                // arm, an elbow 0.15 away gives 0.25 and is kept, while one 0.1 away gives about
                // 0.17 and is replaced. The 0.01 floor prevents division by zero.
                float elbowFraction=elbow?Vector3.Distance(shoulderPoint,elbow.position)/Mathf.Max(0.01f,armLength):0f;
                if(!elbow||elbowFraction<0.22f||elbowFraction>0.8f)
                {
                    Transform arm=u.Bone("M_Arm_"+side,left?"leftArm":"rightArm")??avatar[1];
                    // The substitute elbow sits at the shoulder-wrist midpoint, lowered by 0.08
                    // times scale. It is flagged as guided so LateUpdate keeps moving it there.
                    elbow=Anchor("Elbow"+side,arm,Vector3.Lerp(shoulderPoint,wristPoint,0.5f)+Vector3.down*0.08f*scale);
                    guidedElbow[i]=true;
                }
                avatar[shoulder+1]=elbow;
                shoulders[i]=avatar[shoulder];
                elbows[i]=elbow;
                wrists[i]=avatar[shoulder+2];
                // These rest values are the reference LateUpdate rotates the shoulder from.
                initialArm[i]=elbow.position-shoulderPoint;
                initialShoulderRotation[i]=avatar[shoulder].rotation;
                avatar[hip]=Anchor("Thigh"+side,avatar[0],avatar[0].position+basis*new Vector3(x*0.14f,0,0)*scale);
                avatar[hip+2]=u.Bone("M_Foot_"+side)??(left?u.LeftFoot:u.RightFoot);
                if(!avatar[hip+2])avatar[hip+2]=Anchor("Ankle"+side,avatar[0],avatar[hip].position+Vector3.down*0.87f*scale);
                avatar[hip+1]=u.Bone("M_Knee_"+side,"M_Leg_"+side,left?"legLeft":"legRight");
                float legLength=Vector3.Distance(avatar[hip].position,avatar[hip+2].position);
                float knee=avatar[hip+1]?Vector3.Distance(avatar[hip].position,avatar[hip+1].position)/Mathf.Max(0.01f,legLength):0f;
                // A missing knee gives a fraction of 0, so it is always replaced. A new knee goes
                // 51 percent of the way from thigh to ankle, parented to the found bone or else
                // the thigh.
                if(knee<0.22f||knee>0.82f)avatar[hip+1]=Anchor("Knee"+side,avatar[hip+1]??avatar[hip],Vector3.Lerp(avatar[hip].position,avatar[hip+2].position,0.51f));
            }
            Quaternion[] rotation=new Quaternion[15];
            float[] ratio=new float[15];
            // For a bone whose Children entry points at itself, this table gives the bone its
            // segment starts from. Other bones run from themselves to their Children entry.
            int[] author={0,0,1,1,3,4,1,6,7,0,9,10,0,12,13};
            for(int i=0;i<15;i++)
            {
                int parent=asset.Children[i];
                int start=i,end=parent;
                if(parent==i){start=author[i];end=i;}
                Vector3 authored=asset.Rest[end]-asset.Rest[start];
                Vector3 avatarVector=avatar[end].position-avatar[start].position;
                // The rotation turns the basis-aligned authored segment onto the rig's segment. A
                // near-zero segment keeps just the basis.
                rotation[i]=avatarVector.sqrMagnitude>0.0001f?Quaternion.FromToRotation(basis*authored,avatarVector)*basis:basis;
                // The ratio is clamped to within 25 percent of unit scale. At scale 1, a 0.5 rig
                // segment over a 0.3 authored one gives 1.67, which clamps to 1.25.
                ratio[i]=Mathf.Clamp(avatarVector.magnitude/Mathf.Max(0.01f,authored.magnitude),scale*0.75f,scale*1.25f);
                // Waist, torso and head ignore the fit and use the plain basis and uniform scale.
                if(i<=2){rotation[i]=basis;ratio[i]=scale;}
            }
            Vector3[] vertices=new Vector3[asset.Vertices.Length],normals=new Vector3[vertices.Length];
            Matrix4x4[] binds=new Matrix4x4[15];
            model=new GameObject("Marvel_"+character+"_CustomMesh");
            model.transform.SetParent(u.Unit.transform,false);
            // Bind poses capture each bone relative to the model at build time, so the current
            // pose skins to exactly these vertices.
            for(int i=0;i<15;i++)binds[i]=avatar[i].worldToLocalMatrix*model.transform.localToWorldMatrix;
            for(int i=0;i<vertices.Length;i++)
            {
                BoneWeight w=asset.Weights[i];
                Vector3 v=asset.Vertices[i];
                int a=w.boneIndex0,b=w.boneIndex1;
                Vector3 world=(avatar[a].position+rotation[a]*(v-asset.Rest[a])*ratio[a])*w.weight0+(avatar[b].position+rotation[b]*(v-asset.Rest[b])*ratio[b])*w.weight1;
                vertices[i]=model.transform.InverseTransformPoint(world);
                // Normals are rotated but not scaled, then renormalised after the weighted blend.
                normals[i]=(model.transform.InverseTransformDirection(rotation[a]*asset.Normals[i]*w.weight0+rotation[b]*asset.Normals[i]*w.weight1)).normalized;
            }
            mesh=new Mesh{name=character+"_FacetedWobblerMesh"};mesh.vertices=vertices;mesh.normals=normals;mesh.uv=asset.UV;
            mesh.boneWeights=asset.Weights;mesh.bindposes=binds;mesh.triangles=asset.Triangles;mesh.RecalculateBounds();
            // These copies let FitArmor repeat the same placement later.
            fitPositions=avatar.Select(b=>b.position).ToArray();fitRotations=rotation;fitRatios=ratio;
            SkinnedMeshRenderer skin=model.AddComponent<SkinnedMeshRenderer>();
            Skin=skin;
            skin.sharedMesh=mesh;
            skin.bones=avatar;
            skin.rootBone=avatar[0];
            skin.sharedMaterial=material??Assets.Suit;
            // Rendering off-screen keeps the bounds updated while anchors move far from the build
            // pose.
            skin.updateWhenOffscreen=true;
            skin.quality=SkinQuality.Bone2;
            skin.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.On;
            skin.receiveShadows=true;
            // Every mesh and skinned renderer under the unit is collected, inactive ones included,
            // except those under the new model. Their enabled states are saved before they are
            // switched off.
            hidden=u.Unit.GetComponentsInChildren<Renderer>(true).Where(r=>(r is MeshRenderer||r is SkinnedMeshRenderer)&&!r.transform.IsChildOf(model.transform)).ToArray();
            lods=u.Unit.GetComponentsInChildren<LODGroup>(true);
            hiddenState=hidden.Select(r=>r.enabled).ToArray();lodState=lods.Select(l=>l.enabled).ToArray();
            foreach(LODGroup lod in lods)lod.enabled=false;
            foreach(Renderer r in hidden)r.enabled=false;
            Built=true;
            wardrobe.Replace(Skin);
            // The character string picks the wardrobe form, and any unrecognised string gets the
            // SpiderMan form.
            WobblerForm form=character=="CaptainAmerica"?WobblerForm.CaptainAmerica:character=="Hawkeye"?WobblerForm.Hawkeye:character=="Thor"?WobblerForm.Thor:WobblerForm.SpiderMan;wardrobe.Use(form,1f);
            Launcher.LogInfo(character+" faceted mesh attached: vertices="+mesh.vertexCount+", bones="+avatar.Length+", hidden native renderers="+hidden.Length);
        }
        private Transform Anchor(string name,Transform parent,Vector3 position)
        {
            GameObject go=new GameObject("Marvel_Rig_"+name);
            go.transform.SetParent(parent,false);
            go.transform.position=position;
            helpers.Add(go);
            return go.transform;
        }
        void LateUpdate()
        {
            // Each frame a guided elbow is put back at the midpoint. The shoulder is then rotated
            // by the turn from the stored arm vector to the current one, applied over its initial
            // rotation.
            for(int i=0;i<2;i++)
            {
                if(shoulders[i]&&elbows[i]&&wrists[i])
                {
                    if(guidedElbow[i])
                        elbows[i].position=Vector3.Lerp(shoulders[i].position,wrists[i].position,0.5f)+Vector3.down*0.08f*modelScale;
                    Vector3 arm=elbows[i].position-shoulders[i].position;
                    if(arm.sqrMagnitude>0.0001f)shoulders[i].rotation=Quaternion.FromToRotation(initialArm[i],arm)*initialShoulderRotation[i];
                }
            }
            // Native renderers are switched off again each frame, so any that were enabled
            // elsewhere stay hidden.
            if(hidden!=null)foreach(Renderer r in hidden) if(r)r.enabled=false;
        }
        private void OnDestroy()
        {
            // Only entries that still exist get their saved enabled state back.
            if(hidden!=null&&hiddenState!=null)for(int i=0;i<hidden.Length;i++)if(hidden[i])hidden[i].enabled=hiddenState[i];
            if(lods!=null&&lodState!=null)for(int i=0;i<lods.Length;i++)if(lods[i])lods[i].enabled=lodState[i];
            if(mesh) Destroy(mesh);
            if(model) Destroy(model);
            foreach(GameObject go in helpers)if(go)Destroy(go);
        }
    }
}
