/*
 * Builds a circular window onto deep space under a parent transform and, when the UI shader has
 * stencil properties, lets that window mask other geometry. The constructor generates three
 * vertex-coloured meshes: an aperture disc, a cone-shaped depth backdrop and a seeded star field.
 * Their materials share one stencil reference and use rising render queues. Clip swaps a craft's
 * mesh materials for stencil-reading copies and records the originals, and Release or Dispose
 * restores them. Created materials, meshes and GameObjects are tracked so Dispose can destroy
 * them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MarvelPrototype
{
    /// <summary>Stencilled portal window.  The aperture disc writes the
    /// stencil; the cosmic depth, distant stars and any clipped craft render
    /// only inside it.</summary>
    internal sealed class ChitauriPortalSpace:IDisposable
    {
        private readonly Transform plane; private readonly int stencil;
        private readonly Shader shader; internal readonly bool Masked;
        private readonly List<UnityEngine.Object> owned=new List<UnityEngine.Object>();
        /// <summary>
        /// Original material arrays of clipped renderers; an entry means replacement materials are
        /// in place and have not yet been restored.
        /// </summary>
        private readonly Dictionary<Renderer,Material[]> clipped =
            new Dictionary<Renderer,Material[]>();
        internal ChitauriPortalSpace(Transform root,float radius)
        {
            plane=root;
            // Stays within 1..250 even for negative instance IDs: -503 % 250 = -3, its absolute
            // value is 3, and the stencil is 4.
            stencil=1+Math.Abs(root.GetInstanceID()%250);
            shader=Shader.Find("UI/Default");
            // A throwaway material tests for _Stencil; the result gates both the stencil setup in
            // Material and all work in Clip.
            if(shader){Material probe=new Material(shader);
                Masked=probe.HasProperty("_Stencil");UnityEngine.Object.Destroy(probe);}
            else Masked=false;
            if(!Masked){
                Launcher.WarnOnce("portal_stencil","Native UI stencil shader "+
                    "unavailable: portal uses the bounded depth window without "+
                    "craft clipping.");
                shader=Shader.Find("Sprites/Default")??Shader.Find("Unlit/Color");
            }
            List<Vector3> v=new List<Vector3>();List<int> t=new List<int>();
            List<Color> c=new List<Color>();
            int center=0;v.Add(Vector3.zero);c.Add(Color.white);
            // Rim point i is vertex i + 1 because the centre is vertex 0; i = 64 repeats i = 0, so
            // 64 triangles close the fan.
            for(int i=0;i<=64;i++){float a=i*Mathf.PI*2f/64f;
                v.Add(new Vector3(Mathf.Sin(a),Mathf.Cos(a),0)*radius);c.Add(Color.white);
                if(i>0){t.Add(center);t.Add(i);t.Add(i+1);}}
            // This is the lowest queue here, so the aperture writes the stencil before depth
            // (2980), stars (2985) and clipped craft (2990) test it.
            Add("Aperture",v,t,c,Material(Color.white,2970,true));
            v.Clear();t.Clear();c.Clear();
            // Cone backdrop: the dark apex is 27 units behind the plane, and the rim sits just
            // behind it at 6% wider than the aperture.
            v.Add(new Vector3(0,0,27));c.Add(new Color(.005f,.009f,.025f));
            for(int i=0;i<=64;i++){float a=i*Mathf.PI*2f/64f;
                v.Add(new Vector3(Mathf.Sin(a)*radius*1.06f,Mathf.Cos(a)*radius*
                    1.06f,.09f));c.Add(new Color(.015f,.035f,.095f));
                if(i>0){t.Add(0);t.Add(i);t.Add(i+1);}}
            Add("CosmicDepth",v,t,c,Material(Color.white,2980,false));
            v.Clear();t.Clear();c.Clear();
            System.Random r=new System.Random(14221);
            for(int i=0;i<185;i++){float a=(float)r.NextDouble()*Mathf.PI*2f;
                // The fixed seed gives every portal the same stars; the square root spreads them
                // evenly over the disc's area, and 0.94 keeps them inside the rim.
                float q=Mathf.Sqrt((float)r.NextDouble())*radius*.94f;
                float depth=2f+(float)r.NextDouble()*22f;Vector3 p=new Vector3(
                    Mathf.Sin(a)*q,Mathf.Cos(a)*q,depth);float s=.02f+
                    (float)r.NextDouble()*.045f;int b=v.Count;
                v.Add(p+new Vector3(-s,-s,0));v.Add(p+new Vector3(s,-s,0));
                v.Add(p+new Vector3(s,s,0));v.Add(p+new Vector3(-s,s,0));
                Color color=Color.Lerp(new Color(.32f,.48f,.85f),Color.white,
                    (float)r.NextDouble());for(int k=0;k<4;k++)c.Add(color);
                // Two triangles per quad, so 185 stars make 740 vertices and 370 triangles.
                int[] ids={b,b+1,b+2,b,b+2,b+3};t.AddRange(ids);
            }
            Add("DistantStars",v,t,c,Material(Color.white,2985,false));
        }
        private Material Material(Color color,int queue,bool mask)
        {
            Material m=new Material(shader);m.name="Marvel_Chitauri_SpaceWindow";
            owned.Add(m);m.color=color;m.renderQueue=queue;
            // Mask materials always pass, replace the stencil with the reference and write no
            // colour; the others draw only where the stencil equals the reference and leave it
            // unchanged.
            if(Masked){m.SetInt("_Stencil",stencil);
                m.SetInt("_StencilComp",mask?8:3);
                m.SetInt("_StencilOp",mask?2:0);
                m.SetInt("_StencilReadMask",255);m.SetInt("_StencilWriteMask",255);
                m.SetInt("_ColorMask",mask?0:15);}
            return m;
        }
        private void Add(string name,List<Vector3> v,List<int> t,List<Color> color,
            Material material)
        {
            GameObject go=new GameObject("Marvel_Portal_"+name);
            go.transform.SetParent(plane,false);owned.Add(go);
            Mesh mesh=new Mesh();mesh.name=name;
            mesh.SetVertices(v);mesh.SetTriangles(t,0);mesh.SetColors(color);
            mesh.RecalculateBounds();owned.Add(mesh);
            MeshFilter filter=go.AddComponent<MeshFilter>();filter.sharedMesh=mesh;
            MeshRenderer renderer=go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial=material;
        }
        internal void Clip(GameObject craft)
        {
            if(!Masked||!craft)return;
            foreach(MeshRenderer renderer in craft.GetComponentsInChildren<MeshRenderer>(true))
            {
                // Keeps the first saved originals, so a second Clip cannot record replacement
                // materials as the originals.
                if(!renderer||clipped.ContainsKey(renderer))continue;
                Material[] original=renderer.sharedMaterials;
                clipped[renderer]=original;
                Material[] replacements=new Material[original.Length];
                for(int i=0;i<original.Length;i++)
                {
                    // Copies the colour when the original has _Color (white otherwise, null slots
                    // included) and copies its main texture.
                    replacements[i]=Material(original[i]&&original[i].HasProperty("_Color")
                        ?original[i].color:Color.white,2990,false);
                    if(original[i]&&original[i].mainTexture)
                        replacements[i].mainTexture=original[i].mainTexture;
                }
                renderer.sharedMaterials=replacements;
            }
        }
        internal void Release(GameObject craft)
        {
            if(!craft)return;
            foreach(Renderer renderer in craft.GetComponentsInChildren<Renderer>(true))
            {
                Material[] original;
                if(!renderer||!clipped.TryGetValue(renderer,out original))continue;
                // The renderer's current materials are treated as the replacements Clip made; they
                // are destroyed and dropped from owned.
                foreach(Material replacement in renderer.sharedMaterials)
                    if(replacement)
                    {
                        owned.Remove(replacement);
                        UnityEngine.Object.Destroy(replacement);
                    }
                renderer.sharedMaterials=original;clipped.Remove(renderer);
            }
        }
        public void Dispose()
        {
            // Restores renderers that are still clipped before the owned materials are destroyed.
            foreach(KeyValuePair<Renderer,Material[]> item in clipped)
                if(item.Key)item.Key.sharedMaterials=item.Value;
            clipped.Clear();
            foreach(UnityEngine.Object item in owned)
                if(item)UnityEngine.Object.Destroy(item);
            owned.Clear();
        }
    }
}
