/*
 * Measures a unit as (height, widest horizontal extent) from the merged bounds of its enabled
 * non-trigger colliders, caches that per unit Id, and Ratio compares two units through those
 * sizes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MarvelPrototype
{
    internal static class BodySize
    {
        private static readonly Dictionary<int, Vector2> cache=new Dictionary<int, Vector2>();
        internal static Vector2 Of(UnitRef u)
        {
            if(u==null||!u.Unit) return Vector2.one;
            if(u.Colossal) return u.ColossalSize;
            Vector2 s;
            if(cache.TryGetValue(u.Id,out s)) return s;
            bool seen=false; Bounds b=new Bounds();
            foreach(Collider c in u.Unit.GetComponentsInChildren<Collider>())
            {
                if(!c||!c.enabled||c.isTrigger) continue;
                if(!seen){ b=c.bounds; seen=true; } else b.Encapsulate(c.bounds);
            }
            // With no usable collider, a unit of Scale 2 falls back to 3.3 high by 1.2 wide.
            s=seen?new Vector2(b.size.y,Mathf.Max(b.size.x,b.size.z)):new Vector2(1.65f*u.Scale,0.6f*u.Scale);
            if(cache.Count>512)cache.Clear(); cache[u.Id]=s; return s;
        }
        internal static float Ratio(UnitRef target, UnitRef self)
        {
            Vector2 t=Of(target), z=Of(self);
            // Target width is measured against three quarters of self's height, and every divisor
            // is floored at 0.3.
            return Mathf.Max(t.x/Mathf.Max(0.3f,z.x),t.y/Mathf.Max(0.3f,z.x*0.75f),target.Scale/Mathf.Max(0.3f,self.Scale));
        }
    }
}
