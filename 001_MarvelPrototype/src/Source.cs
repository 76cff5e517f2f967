/*
 * Rebuilds a unit's skinned meshes as dynamic meshes driven by rigidbodies. For each eligible
 * SkinnedMeshRenderer, a Sample reads the shared mesh's vertices, weights and bind poses and may
 * subdivide them. It maps every bone to a role and a carrier Rigidbody, then groups the triangles
 * into fifteen role submeshes. Each refresh rebuilds bone matrices from the carriers and skins
 * every vertex twice, with and without form-dependent bulk scaling; Display then moves the scaled
 * result into the view's local space. The same skinned positions answer queries for role bounds,
 * palm centre, joint frames and joint points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;
namespace MarvelPrototype
{
internal sealed class NativeWardrobeSurface
{
    /// <summary>
    /// Ties one skin bone to the rigidbody carrying it; World follows the body through the Offset
    /// captured while body and bone were in place.
    /// </summary>
    private sealed class Bone
    {
        internal Transform Source; internal Rigidbody Body;
        internal Matrix4x4 Offset, Bind, World;
        internal int Role;
        internal Vector3 Center, Axis=Vector3.up;
        /// <summary>
        /// Offset is the body's inverse times the bone's world matrix, so body world times Offset
        /// reproduces the bone's pose at capture time.
        /// </summary>
        internal void Capture(){if(Body && Source) Offset=Body.transform.worldToLocalMatrix*Source.localToWorldMatrix;}
        internal void Refresh(){World=Body?Body.transform.localToWorldMatrix*Offset:Source?Source.localToWorldMatrix:Matrix4x4.identity;}
        /// <summary>
        /// Skin matrix World*Bind, with the bulk amplitude applied in bind space before World.
        /// </summary>
        internal Matrix4x4 Skin(WobblerForm form,float amount)
        {
            float amplitude=WobblerArtRules.Bulk(form,Role,amount);
            if(Mathf.Abs(amplitude-1f)<.00001f) return World*Bind;
            bool head=Role==2 || Role==5 || Role==8;
            Vector3 axis=Axis.normalized;
            Matrix4x4 scale=Matrix4x4.Scale(Vector3.one*amplitude);
            if(!head)
                for(int column=0;column<3;column++)
                for(int row=0;row<3;row++) scale[row,column]+= (1-amplitude)*axis[row]*axis[column];
            // Roles 2, 5 and 8 scale uniformly about their bind-space vertex centroid; the others
            // scale about the bone origin.
            Vector3 pivot=head?Center:Vector3.zero;
            return World*Matrix4x4.Translate(pivot)*scale*Matrix4x4.Translate(-pivot)*Bind;
        }
    }
    /// <summary>
    /// One source renderer's skinned copy; Initialize must run before Build, and Refresh must fill
    /// World before Display.
    /// </summary>
    internal sealed class Sample
    {
        internal SkinnedMeshRenderer Source;
        internal Mesh View;
        /// <summary>
        /// World holds positions with form scaling and BaseWorld holds them without; both are in
        /// world space, one entry per vertex.
        /// </summary>
        internal Vector3[] World,BaseWorld;
        internal int[] Roles,Triangles;
        internal Transform ViewTransform;
        private Vector3[] vertices;
        private RigPoint[] points;
        private SkinInfluence[] weights;
        private Bone[] bones;
        private SkinAffine[] matrices,baseMatrices;
        private int[][] groups;
        private bool initialized,headHidden;
        internal int Subdivisions;
        /// <summary>
        /// Splits every triangle into four. Midpoints are cached per edge so neighbouring triangles
        /// share them; one triangle with 3 vertices becomes 4 triangles with 6 vertices.
        /// </summary>
        private static void Subdivide(ref Vector3[] v,ref BoneWeight[] w,ref int[] tris)
        {
            Vector3[] sv=v; BoneWeight[] sw=w;
            var vl=new List<Vector3>(sv); var wl=new List<BoneWeight>(sw);
            var edges=new Dictionary<long,int>();
            var n=new List<int>(tris.Length*4);
            Func<int,int,int> midpoint=(a,b)=>{
                // The smaller index goes in the high 32 bits, so (a,b) and (b,a) give the same
                // key.
                long key=a<b?((long)a<<32)|(uint)b:((long)b<<32)|(uint)a;
                if(edges.TryGetValue(key,out int index)) return index;
                index=vl.Count; vl.Add((sv[a]+sv[b])*.5f); wl.Add(Blend(sw[a],sw[b])); edges[key]=index; return index;
            };
            for(int tri=0;tri<tris.Length;tri+=3)
            {
                int a=tris[tri],b=tris[tri+1],c=tris[tri+2];
                int ab=midpoint(a,b),bc=midpoint(b,c),ca=midpoint(c,a);
                // The corner triangles keep the source winding, and the centre one is ab,bc,ca.
                n.AddRange(new[]{a,ab,ca, ab,b,bc, ca,bc,c, ab,bc,ca});
            }
            v=vl.ToArray(); w=wl.ToArray(); tris=n.ToArray();
        }
        /// <summary>
        /// Halves both weight sets, sums them per bone, keeps the four heaviest and renormalizes.
        /// Example: x = bone1:1, y = bone1:0.5 + bone2:0.5 gives bone1:0.75 and bone2:0.25.
        /// </summary>
        private static BoneWeight Blend(BoneWeight x,BoneWeight y)
        {
            var acc=new Dictionary<int,float>();
            Action<int,float> add=(i,f)=>{ if(f<=0)return; acc.TryGetValue(i,out float old); acc[i]=old+f*.5f; };
            add(x.boneIndex0,x.weight0); add(x.boneIndex1,x.weight1); add(x.boneIndex2,x.weight2); add(x.boneIndex3,x.weight3);
            add(y.boneIndex0,y.weight0); add(y.boneIndex1,y.weight1); add(y.boneIndex2,y.weight2); add(y.boneIndex3,y.weight3);
            var pairs=acc.OrderByDescending(p=>p.Value).Take(4).ToArray();
            // With no positive weights the first vertex's weights are kept.
            float total=pairs.Sum(p=>p.Value); if(total<=0)return x;
            BoneWeight result=new BoneWeight();
            if(pairs.Length>0){result.boneIndex0=pairs[0].Key;result.weight0=pairs[0].Value/total;}
            if(pairs.Length>1){result.boneIndex1=pairs[1].Key;result.weight1=pairs[1].Value/total;}
            if(pairs.Length>2){result.boneIndex2=pairs[2].Key;result.weight2=pairs[2].Value/total;}
            if(pairs.Length>3){result.boneIndex3=pairs[3].Key;result.weight3=pairs[3].Value/total;}
            return result;
        }
        internal void Initialize(UnitRef unit)
        {
            // Runs once; later calls return at once.
            if(initialized)return; Mesh m=Source.sharedMesh;
            vertices=m.vertices; BoneWeight[] sourceWeights=m.boneWeights; Matrix4x4[] binds=m.bindposes;
            Transform[] sourceBones=Source.bones; int[] tris=m.triangles;
            // At most two passes, each quadrupling the triangle count. Mismatched weight arrays
            // skip subdivision and fail the check below.
            for(int pass=0; pass<Subdivisions && pass<2; pass++)
                if(sourceWeights.Length==vertices.Length) Subdivide(ref vertices,ref sourceWeights,ref tris);
            // The 20–60000 vertex limit applies after subdivision, so subdividing can push a mesh
            // over it.
            if(vertices.Length<20 || vertices.Length>60000 || vertices.Any(v=>!HulkCombat.Finite(v))
                || sourceWeights.Length!=vertices.Length || sourceBones.Length==0 || binds.Length!=sourceBones.Length)
                throw new InvalidOperationException("Native mesh must have original vertices, bone weights and matching bind poses: "+Source.name);
            NativeHeroRig rig=NativeHeroRig.For(unit);
            bones=new Bone[sourceBones.Length]; matrices=new SkinAffine[bones.Length]; baseMatrices=new SkinAffine[bones.Length];
            for(int i=0;i<bones.Length;i++)
            {
                Transform bone=sourceBones[i]; if(!bone)throw new InvalidOperationException("Missing original native skin bone");
                int role=NativeSkinRules.Role(bone.name);
                // An unnamed bone inherits the first recognised ancestor's role, stopping at the
                // unit root.
                for(Transform p=bone.parent;role<0 && p && p!=unit.Unit.transform;p=p.parent)role=NativeSkinRules.Role(p.name);
                if(role<0)throw new InvalidOperationException("Unknown native skin bone: "+bone.name);
                Rigidbody body=Carrier(unit,rig,role);
                if(!body)throw new InvalidOperationException("Missing physical carrier for "+bone.name);
                // Capturing right away records each bone's offset from its carrier at the current
                // pose.
                bones[i]=new Bone{Source=bone,Role=role,Body=body,Bind=binds[i]}; bones[i].Capture();
            }
            weights=new SkinInfluence[vertices.Length]; World=new Vector3[vertices.Length]; BaseWorld=new Vector3[vertices.Length]; Roles=new int[vertices.Length];
            points=vertices.Select(P).ToArray();
            Vector3[] centroids=new Vector3[bones.Length]; int[] counts=new int[bones.Length];
            for(int i=0;i<vertices.Length;i++)
            {
                BoneWeight source=sourceWeights[i]; weights[i]=new SkinInfluence{A=source.boneIndex0,B=source.boneIndex1,C=source.boneIndex2,D=source.boneIndex3,WA=source.weight0,WB=source.weight1,WC=source.weight2,WD=source.weight3};
                if(!weights[i].Normalize(bones.Length)) throw new InvalidOperationException("Native mesh vertex has no valid original skin weight");
                // The dominant bone labels the vertex's role, and the vertex's bind-space position
                // is added to that bone's centroid.
                int d=weights[i].Dominant; Roles[i]=bones[d].Role;
                centroids[d]+=binds[d].MultiplyPoint3x4(vertices[i]); counts[d]++;
            }
            for(int i=0;i<bones.Length;i++)
            {
                if(counts[i]>0)bones[i].Center=centroids[i]/counts[i];
                // These roles have a child role one higher. Axis runs from this bone's origin to
                // the child's origin, expressed in this bone's bind space.
                int child=bones[i].Role==3 || bones[i].Role==6 || bones[i].Role==9 || bones[i].Role==12 || bones[i].Role==4 || bones[i].Role==7 || bones[i].Role==10 || bones[i].Role==13 ? bones[i].Role+1 : -1;
                int j=Array.FindIndex(bones,b=>b.Role==child);
                if(child>=0 && j>=0)
                {
                    Vector3 joint=binds[i].MultiplyVector(binds[j].inverse.MultiplyPoint3x4(Vector3.zero)-binds[i].inverse.MultiplyPoint3x4(Vector3.zero));
                    // A near-zero joint vector keeps the default up axis.
                    if(joint.sqrMagnitude>.00001f)bones[i].Axis=joint.normalized;
                }
            }
            // Lists are indexed by role, so roles must fall within 0–14.
            Triangles=tris; var lists=Enumerable.Range(0,15).Select(_=>new List<int>()).ToArray();
            for(int i=0;i<Triangles.Length;i+=3)
            {
                int a=Triangles[i],b=Triangles[i+1],c=Triangles[i+2];
                // A triangle goes to the role shared by at least two corners, for example (3,4,4)
                // goes to 4; with three different roles it takes the first corner's.
                int role=Roles[a]==Roles[b] || Roles[a]==Roles[c] ? Roles[a] : Roles[b]==Roles[c] ? Roles[b] : Roles[a];
                lists[role].AddRange(new[]{a,b,c});
            }
            groups=lists.Select(l=>l.ToArray()).ToArray(); initialized=true;
            Launcher.LogInfo("Native original skin unit="+unit.Id+", mesh="+Source.name+", vertices="+vertices.Length+", bones="+string.Join(",",bones.Select(b=>b.Source.name+"->"+b.Body.name+"/"+b.Role))+"; original weights and bind poses preserved");
        }
        /// <summary>
        /// Calls Initialize lazily, then re-poses every bone before skinning.
        /// </summary>
        internal void Refresh(UnitRef unit,bool capture,WobblerForm form,float amount)
        {
            Initialize(unit);
            for(int i=0;i<bones.Length;i++)
            {
                // Capture re-records the body offsets before the refresh; otherwise the previously
                // captured offsets are kept.
                if(capture)bones[i].Capture(); bones[i].Refresh();
                baseMatrices[i]=Affine(bones[i].World*bones[i].Bind);
                matrices[i]=Affine(bones[i].Skin(form,amount));
            }
            for(int i=0;i<vertices.Length;i++)
            {
                RigPoint p=NativeSkinRules.Vertex(points[i],weights[i],matrices);
                // A nonfinite pose throws rather than writing NaNs into the mesh.
                if(!PhysicalSkinPose.Finite(p))throw new InvalidOperationException("Nonfinite native skin pose");
                World[i]=V(p);
                BaseWorld[i]=V(NativeSkinRules.Vertex(points[i],weights[i],baseMatrices));
            }
        }
        /// <summary>
        /// The new mesh starts with bind-pose vertices and one submesh per role until Display
        /// writes skinned positions.
        /// </summary>
        internal Mesh Build(Transform view)
        {
            ViewTransform=view;
            View=new Mesh{name="Marvel_Native_WeightedCostume"}; View.MarkDynamic();
            // Vertices are set before the triangles because the triangles index into them.
            View.vertices=vertices; View.subMeshCount=15;
            for(int r=0;r<15;r++)View.SetTriangles(groups[r],r);
            View.RecalculateNormals(); View.RecalculateBounds(); return View;
        }
        internal void Display(WobblerForm form,float amount)
        {
            if(!View)return;
            Vector3[] local=new Vector3[World.Length];
            // World positions are converted into the view transform's space because mesh vertices
            // are local.
            for(int i=0;i<local.Length;i++)local[i]=ViewTransform.InverseTransformPoint(World[i]);
            // The role-2 submesh is emptied at a Hulkbuster blend of .985 or more and restored
            // below that. headHidden makes the triangles change only when that state flips.
            bool hide=form==WobblerForm.Hulkbuster && amount>=.985f;
            if(hide!=headHidden){View.SetTriangles(hide?new int[0]:groups[2],2);headHidden=hide;}
            View.vertices=local; View.RecalculateNormals(); View.RecalculateBounds();
        }
        /// <summary>
        /// Frame of the first bone with this role; returns false before Initialize or when no such
        /// bone exists.
        /// </summary>
        internal bool Frame(int role,out Vector3 up,out Vector3 forward)
        {
            up=Vector3.up; forward=Vector3.forward;
            if(!initialized)return false;
            Bone bone=bones.FirstOrDefault(x=>x.Role==role); if(bone==null)return false;
            Matrix4x4 m=bone.World*bone.Bind; forward=m.MultiplyVector(Vector3.forward);
            bool finger=role==3 || role==4 || role==6 || role==7 || role==9 || role==10 || role==12 || role==13;
            // For these roles up is opposite to the world-space direction toward the child joint;
            // for the others it is the skin matrix's up.
            up=finger?-bone.World.MultiplyVector(bone.Axis):m.MultiplyVector(Vector3.up);
            return HulkCombat.Finite(up)&&HulkCombat.Finite(forward);
        }
        /// <summary>
        /// World origin of the first bone with this role.
        /// </summary>
        internal bool JointPoint(int role, out Vector3 point)
        {
            point=Vector3.zero; if(!initialized)return false;
            foreach(Bone b in bones)if(b.Role==role){point=b.World.MultiplyPoint3x4(Vector3.zero);return HulkCombat.Finite(point);}
            return false;
        }
        internal void Dispose(){if(View)Object.Destroy(View);}
    }
    internal readonly List<Sample> Samples=new List<Sample>();
    /// <summary>
    /// refreshed counts Refresh calls; form and amount come only from SetForm.
    /// </summary>
    private UnitRef unit; private int refreshed; private float amount=1; private WobblerForm form;
    /// <summary>
    /// One wardrobe per unit, cached on the unit and returned on later calls.
    /// </summary>
    internal static NativeWardrobeSurface For(UnitRef u)
    {
        if(u.NativeSurface!=null)return u.NativeSurface;
        var wardrobe=new NativeWardrobeSurface{unit=u}; u.NativeSurface=wardrobe;
        HashSet<Renderer> detail=new HashSet<Renderer>();
        foreach(LODGroup group in u.Unit.GetComponentsInChildren<LODGroup>(true))
        {
            LOD[] levels=group.GetLODs();
            // Renderers in LOD levels above 0 are collected so that only the base level is
            // rebuilt.
            for(int level=1;level<levels.Length;level++)foreach(Renderer r in levels[level].renderers)if(r)detail.Add(r);
        }
        foreach(SkinnedMeshRenderer r in u.Unit.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            if(r && r.sharedMesh && !r.name.StartsWith("Marvel_") && r.gameObject.activeInHierarchy && !detail.Contains(r))
            {
                bool detachable=false;
                for(Transform x=r.transform;x && x!=u.Unit.transform;x=x.parent)
                {
                    string name=x.name.ToLowerInvariant();
                    // Because && binds tighter than ||, "eye" counts only without "hawkeye" or
                    // "eyebrow", while "weapon", "boxing" and "pupil" always count. The check
                    // covers the renderer and every ancestor below the unit root.
                    if(name.Contains("weapon")||name.Contains("boxing")||name.Contains("pupil")||name.Contains("eye")&&!name.Contains("hawkeye")&&!name.Contains("eyebrow"))detachable=true;
                }
                if(!detachable)wardrobe.Samples.Add(new Sample{Source=r});
            }
        return wardrobe;
    }
    /// <summary>
    /// Roles 0–2, 4, 5, 7, 8, 10, 11, 13 and 14 map to fixed rig bodies. Every other role is looked
    /// up by name among the unit's bodies, with or without the "_RigidBody" suffix and ignoring
    /// case. If no body matches, roles 9 and up fall back to the hip and lower roles to the torso.
    /// </summary>
    internal static Rigidbody Carrier(UnitRef u,NativeHeroRig rig,int role)
    {
        if(role==0)return rig.Hip; if(role==1)return rig.Torso; if(role==2)return rig.Head;
        if(role==4 || role==5)return rig.Left;
        if(role==7 || role==8)return rig.Right;
        if(role==10 || role==11)return rig.FootL;
        if(role==13 || role==14)return rig.FootR;
        string name=role==3?"Arm_Left":role==6?"Arm_Right":role==9?"Leg_Left":"Leg_Right";
        Rigidbody body=u.Bodies.FirstOrDefault(b=>b && (string.Equals(b.name,name,StringComparison.OrdinalIgnoreCase) || string.Equals(b.name,name+"_RigidBody",StringComparison.OrdinalIgnoreCase)));
        return body ?? (role>=9 ? rig.Hip : rig.Torso);
    }
    /// <summary>
    /// Offsets are re-captured only during the first four calls and only outside battle; after that
    /// they stay frozen.
    /// </summary>
    internal void Refresh(){foreach(Sample s in Samples)if(s.Source)s.Refresh(unit,refreshed<4 && !World.InBattle,form,amount);refreshed++;}
    internal void SetForm(WobblerForm value,float blend){form=value;amount=blend;}
    internal void Display(WobblerForm value,float blend){foreach(Sample s in Samples)if(s.Source)s.Display(value,blend);}
    internal Sample Find(Renderer r){return Samples.FirstOrDefault(s=>s.Source==r);}
    /// <summary>
    /// Fits unscaled vertices of a role in a frame centred on center, rotated by frame and divided
    /// by size. Example: a point 2 units above center with size 2 and identity frame lands at
    /// (0,1,0).
    /// </summary>
    internal bool Bounds(int role,Vector3 center,Quaternion frame,float size,out Bounds bounds)
    {
        bounds=new Bounds(); bool found=false; Quaternion inverse=Quaternion.Inverse(frame);
        foreach(Sample s in Samples)if(s.BaseWorld!=null)for(int i=0;i<s.BaseWorld.Length;i++)
        {
            if(s.Roles[i]!=role)continue;
            // Size is clamped to at least .001 to avoid dividing by zero.
            Vector3 point=inverse*(s.BaseWorld[i]-center)/Mathf.Max(.001f,size);
            if(!found){bounds=new Bounds(point,Vector3.zero);found=true;}else bounds.Encapsulate(point);
        }
        return found;
    }
    /// <summary>
    /// Palm is the mean unscaled position of role-5 or role-8 vertices; with none it stays zero and
    /// PalmValid receives a count of 0.
    /// </summary>
    internal bool Palm(UnitRef u,Rigidbody carrier,bool left,out Vector3 palm)
    {
        palm=Vector3.zero;
        int count=0; int wanted=left?5:8;
        foreach(Sample s in Samples)if(s.BaseWorld!=null)for(int i=0;i<s.BaseWorld.Length;i++)if(s.Roles[i]==wanted){palm+=s.BaseWorld[i];count++;}
        if(count>0)palm/=count;
        return carrier && NativeCostumeRules.PalmValid(P(palm),P(carrier.position),u.Scale,count);
    }
    internal bool Frame(int role,out Quaternion frame)
    {
        // Roles 5 and 8 borrow the frames of roles 4 and 7.
        frame=Quaternion.identity; int wanted=role==5?4:role==8?7:role;
        foreach(Sample s in Samples)
        {
            if(!s.Frame(wanted,out Vector3 up,out Vector3 forward) || up.sqrMagnitude<.00001f || forward.sqrMagnitude<.00001f)continue;
            // Removing up's component from forward makes them orthogonal for LookRotation; a
            // forward parallel to up is skipped.
            up.Normalize(); forward-=up*Vector3.Dot(forward,up); if(forward.sqrMagnitude<.00001f)continue;
            frame=Quaternion.LookRotation(forward.normalized,up); return true;
        }
        return false;
    }
    /// <summary>
    /// The first sample with a matching bone wins.
    /// </summary>
    internal bool JointPoint(int role,out Vector3 point)
    { foreach(Sample s in Samples)if(s.JointPoint(role,out point))return true; point=Vector3.zero; return false; }
    internal void Dispose(){foreach(Sample s in Samples)s.Dispose();Samples.Clear();}
    private static RigPoint P(Vector3 p){return new RigPoint(p.x,p.y,p.z);}
    private static Vector3 V(RigPoint p){return new Vector3(p.X,p.Y,p.Z);}
    /// <summary>
    /// Columns 0–2 hold the linear part and column 3 the translation; each Vector4 column loses its
    /// w on conversion.
    /// </summary>
    private static SkinAffine Affine(Matrix4x4 m){return new SkinAffine{X=P(m.GetColumn(0)),Y=P(m.GetColumn(1)),Z=P(m.GetColumn(2)),T=P(m.GetColumn(3))};}
}
internal static class NewAbilityRules
{
    public const float KickSpeed=24, KickAcceleration=180;
    public static bool CanCocoon(bool alive){return !alive;}
    /// <summary>
    /// Example: a hero with mass 100 and size 1 can throw up to mass 500 and size 1.8.
    /// </summary>
    public static bool CanThrowMass(float mass,float heroMass,float size,float heroSize){return mass<=heroMass*5 && size<=heroSize*1.8f;}
    /// <summary>
    /// The gain must reach a quarter of scale, and only once now has reached earliest.
    /// </summary>
    public static bool LiftReady(float now,float earliest,float gain,float scale){return now>=earliest && gain>=.25f*scale;}
}
/// <summary>
/// Allows one ability state at a time. ready is indexed by the enum value, so states must fall
/// within 0–3.
/// </summary>
internal sealed class NewAbilityGate
{
    private readonly float[] ready=new float[4];
    public SpiderAbilityState State{get;private set;}
    public bool Active{get{return State!=SpiderAbilityState.Idle;}}
    /// <summary>
    /// Idle is never available, and nothing can start while another state is active.
    /// </summary>
    public bool Available(SpiderAbilityState state,float now){return state!=SpiderAbilityState.Idle&&!Active&&now>=ready[(int)state];}
    public bool Enter(SpiderAbilityState state,float now,float cooldown)
    {
        if(!Available(state,now))return false;
        // The cooldown runs from entry, not from Finish.
        State=state; ready[(int)state]=now+cooldown; return true;
    }
    public void Finish(){State=SpiderAbilityState.Idle;}
}
}
