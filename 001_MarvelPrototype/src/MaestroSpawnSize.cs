/*
 * Rescales a Maestro unit to 2.4 around its ground point before rig capture, moving the root and
 * every rigidbody while keeping their rotations.
 */
using System;
using System.Linq;
using UnityEngine;
namespace MarvelPrototype
{
    internal static class MaestroSpawnSize
    {
        /// <summary>
        /// The authored Maestro is a ~2.4-unit body. Fit the placement to that size
        /// before the native rig is captured.
        /// </summary>
        internal static void Ensure(UnitRef u)
        {
            // Scales from 2.16 to 2.76 are left as they are.
            if(u.Scale>=2.16f&&u.Scale<=2.76f)return;
            if(u.PhysicalRig!=null||u.Art)
                throw new InvalidOperationException("Maestro size must be fitted before the native rig is captured");
            // Scale is floored at .35 to bound the ratio; scale 1.2 gives ratio 2, so a body 0.5
            // above the foot moves to 1.0.
            float ratio=2.4f/Mathf.Max(.35f,u.Scale);
            Transform t=u.Unit.transform;Vector3 foot=u.Position;
            // The pivot drops onto ground found within 40 below a point 2 above the unit.
            if(World.GroundBelow(foot+Vector3.up*2,40,out RaycastHit h))foot.y=h.point.y;
            // Positions and rotations are taken before the root moves, since moving the root
            // carries child bodies with it.
            Rigidbody[] bodies=u.Bodies.Where(b=>b).ToArray();
            Vector3[] p=bodies.Select(b=>b.position).ToArray();
            Quaternion[] r=bodies.Select(b=>b.rotation).ToArray();
            t.position=foot+(t.position-foot)*ratio;t.localScale*=ratio;
            for(int i=0;i<bodies.Length;i++){bodies[i].position=foot+(p[i]-foot)*ratio;
                bodies[i].rotation=r[i];}
            // SyncTransforms pushes the moved transforms to physics at once.
            R.Set(u,"Scale",2.4f);Physics.SyncTransforms();
            Launcher.LogInfo("Maestro native placement size corrected before wardrobe/motor capture; scale="+
                u.Scale+", ratio="+ratio);
        }
    }
}
