/*
 * Plays one short-lived burst effect per GameObject: either soft dust puffs from a ParticleSystem,
 * or torn-fabric shards that fly out on an arc while their shared colour fades. The dust texture,
 * dust material and fabric mesh are static and built lazily on first use, so all bursts share them
 * until ReleaseResources destroys them and the next Begin rebuilds them. Begin is called once
 * after the component is added. Update then destroys the whole GameObject when the duration runs
 * out or the battle ends, and OnDestroy undoes the Active count and the live-set entry.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace MarvelPrototype;

public sealed class HulkBurst : MonoBehaviour {
    /// <summary>
    /// Number of bursts begun and not yet destroyed; OnDestroy lowers it, never below zero.
    /// </summary>
    internal static int Active;
    private static Texture2D dustTexture;
    private static Material dustMaterial;
    private static Mesh fabricMesh;
    private Material material;
    private readonly List<Transform> fragments = new List<Transform>();
    private readonly List<Vector3> velocity = new List<Vector3>();
    /// <summary>
    /// Every begun burst, so ReleaseResources can destroy them all at once; each burst removes
    /// itself in OnDestroy.
    /// </summary>
    private static readonly HashSet<HulkBurst> live=new HashSet<HulkBurst>();
    private float start;
    private float end;
    private bool cloth;
    /// <summary>
    /// Set by Begin so that OnDestroy lowers Active only for bursts that raised it.
    /// </summary>
    private bool counted;

    private static void EnsureDust() {
        if(dustMaterial)return;
        // Builds the radial sprite: alpha is (1 - r)² × .65, where r is the pixel's distance from
        // the centre scaled so the edge midpoints sit at 1. A centre pixel (r ≈ .02) gets alpha ≈
        // .63, and pixels at or beyond r = 1, including the corners, are fully clear.
        dustTexture=new Texture2D(64,64,TextureFormat.RGBA32,false){name="Hulk_Soft_Radial_Dust"};
        dustTexture.wrapMode=TextureWrapMode.Clamp;
        var pixels=new Color[64*64];
        for(int y=0;y<64;y++)for(int x=0;x<64;x++){
            float dx=(x-31.5f)/31.5f,dy=(y-31.5f)/31.5f;
            float a=Mathf.Clamp01(1-Mathf.Sqrt(dx*dx+dy*dy));
            pixels[y*64+x]=new Color(1,1,1,a*a*.65f);
        }
        // Apply with makeNoLongerReadable true uploads the pixels and drops the CPU copy, so the
        // texture cannot be read back or edited afterwards.
        dustTexture.SetPixels(pixels);dustTexture.Apply(false,true);
        dustMaterial=new Material(Shader.Find("Legacy Shaders/Particles/Alpha Blended")??Shader.Find("Sprites/Default")){name="Hulk_Soft_Billboard_Dust",mainTexture=dustTexture};
    }
    private static void EnsureFabric() {
        if(fabricMesh)return;
        fabricMesh=new Mesh{name="Hulk_Flat_Torn_Fabric"};
        fabricMesh.vertices=new[]{new Vector3(-.6f,-.35f,0),new Vector3(.45f,-.5f,0),new Vector3(.6f,.3f,0),new Vector3(-.35f,.5f,0)};
        // The second pair of triangles repeats the first in reverse winding, so the flat scrap
        // shows from both sides under back-face culling.
        fabricMesh.triangles=new[]{0,1,2, 0,2,3, 2,1,0, 3,2,0};
        fabricMesh.RecalculateNormals();fabricMesh.RecalculateBounds();
    }
    internal void Begin(Color color,float size,float seconds,int count,bool fabric){
        cloth=fabric;start=Time.time;end=start+seconds;Active++;counted=true;live.Add(this);
        if(!fabric){
            EnsureDust();
            var system=gameObject.AddComponent<ParticleSystem>();
            // The new system is stopped and cleared before configuration, because Unity does not
            // allow main.duration to change while the system plays.
            system.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
            var main=system.main;
            main.loop=false;main.duration=seconds;main.playOnAwake=false;main.simulationSpace=ParticleSystemSimulationSpace.World;
            main.maxParticles=24;main.gravityModifier=.18f;
            // Emission and shape are off, so every particle comes from the explicit Emit calls
            // below.
            var emission=system.emission;emission.enabled=false;
            var shape=system.shape;shape.enabled=false;
            var fade=system.colorOverLifetime;fade.enabled=true;
            var key=new Gradient();
            key.SetKeys(new[]{new GradientColorKey(Color.white,0),new GradientColorKey(Color.white,1)},
                new[]{new GradientAlphaKey(.65f,0),new GradientAlphaKey(.45f,.35f),new GradientAlphaKey(0,1)});
            fade.color=new ParticleSystem.MinMaxGradient(key);
            var grow=system.sizeOverLifetime;grow.enabled=true;
            grow.size=new ParticleSystem.MinMaxCurve(1f,AnimationCurve.Linear(0,.75f,1,1.8f));
            var r=GetComponent<ParticleSystemRenderer>();r.sharedMaterial=dustMaterial;
            r.renderMode=ParticleSystemRenderMode.Billboard;r.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;r.receiveShadows=false;
            // Count is clamped to 1..24 to match maxParticles, so a zero or negative count still
            // shows one puff.
            system.Play();count=Mathf.Clamp(count,1,24);
            for(int i=0;i<count;i++){
                // Each puff turns about 137.5 degrees from the previous one, which spreads any
                // count around the origin. For example, with size 4 and i = 1: offset min(.5, .24)
                // = .24, outward speed clamp(1, .4, 2) = 1 plus .37 upward, start size .32 × 1.15
                // = .368, and lifetime .8 × seconds.
                float angle=i*2.39996f;
                Vector3 direction=new Vector3(Mathf.Cos(angle),0,Mathf.Sin(angle));
                var emit=new ParticleSystem.EmitParams{
                    position=transform.position+direction*Mathf.Min(.5f,size*.06f)+Vector3.up*.12f,
                    velocity=direction*Mathf.Clamp(size*.25f,.4f,2f)+Vector3.up*(.25f+i%3*.12f),
                    startSize=Mathf.Clamp(size*.08f,.18f,.72f)*(1+i%3*.15f),
                    startLifetime=seconds*(.7f+i%3*.1f),
                    startColor=new Color(color.r,color.g,color.b,.65f),
                    rotation=i*53,
                };
                system.Emit(emit,1);
            }
        } else {
            EnsureFabric();
            material=new Material(Shader.Find("Sprites/Default")){name="Hulk_Torn_Fabric_Fade",color=new Color(color.r,color.g,color.b,.65f)};
            // Fabric count is not clamped. Each shard is a child, so its motion in Update is local
            // and follows the burst object.
            for(int i=0;i<count;i++){
                var shard=new GameObject("TornCloth");
                shard.transform.SetParent(transform,false);
                shard.AddComponent<MeshFilter>().sharedMesh=fabricMesh;
                shard.AddComponent<MeshRenderer>().sharedMaterial=material;
                float angle=i*2.39996f;
                // Launch velocity points outward at the same 137.5-degree steps with a fixed
                // upward part, scaled by 2 × size.
                velocity.Add(new Vector3(Mathf.Cos(angle),.7f,Mathf.Sin(angle))*size*2);
                shard.transform.localScale=new Vector3(.2f,.16f,.015f)*size;
                shard.transform.localRotation=Quaternion.Euler(i*57,i*29,i*83);
                fragments.Add(shard.transform);
            }
        }
    }
    private void Update(){
        if(!World.InBattle||Time.time>=end){Destroy(gameObject);return;} // no effect may survive transport/battle reset
        // Dust puffs are animated by the particle system itself; only fabric shards are moved
        // here.
        if(!cloth) return;
        // If seconds was zero or less, the object was already destroyed above, so this division
        // never sees a zero span.
        float age=Time.time-start,phase=age/(end-start);
        // Positions follow p = v·age − 3·age², a throw under a constant downward pull of 6 in
        // local units; at age .5 the drop is .75. Shards that were destroyed are skipped.
        for(int i=0;i<fragments.Count;i++)if(fragments[i]){fragments[i].localPosition=velocity[i]*age-Vector3.up*(3f*age*age);fragments[i].Rotate(65*Time.deltaTime,80*Time.deltaTime,0);}
        // Alpha falls linearly from .65 at the start to 0 at the end. All shards share this one
        // material, so they fade together.
        if(material){var c=material.color;c.a=.65f*(1-phase);material.color=c;}
    }
    internal static void ReleaseResources(){
        // Iterates over a copy of the set. The bursts are destroyed at frame end, and their
        // OnDestroy later finds live already cleared.
        foreach(var effect in new List<HulkBurst>(live)) if(effect)Destroy(effect.gameObject);
        live.Clear();
        // Nulling the fields lets the next EnsureDust or EnsureFabric call rebuild the assets.
        if(dustMaterial)Destroy(dustMaterial);if(dustTexture)Destroy(dustTexture);if(fabricMesh)Destroy(fabricMesh);
        dustMaterial=null;dustTexture=null;fabricMesh=null; // effects are battle-lifetime, not session-static assets
    }
    /// <summary>
    /// Only the fabric material belongs to one burst and is destroyed here; the shared dust and
    /// fabric assets outlive single bursts.
    /// </summary>
    private void OnDestroy(){live.Remove(this);if(material)Destroy(material);if(counted)Active=Math.Max(0,Active-1);counted=false;}
}
