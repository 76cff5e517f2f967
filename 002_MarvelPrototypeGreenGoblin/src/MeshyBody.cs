/*
 * Relays Unity collision hits to the owning body's contact callback with the hit collider and
 * impact speed, and declares per-body tuning data and several empty body subclasses.
 */
using UnityEngine;

namespace MarvelPrototype.GreenGoblin {
    public sealed class MeshyContact : MonoBehaviour {
        internal MeshyBody Body;
        private void OnCollisionEnter(Collision c) {
            // Unity's bool test on Body and collider also treats destroyed objects as missing, so
            // hits arriving before or after setup are dropped.
            if (Body && Body.OnContact != null && c != null && c.collider)
                Body.OnContact(c.collider, c.relativeVelocity.magnitude); }
    }

    internal sealed class BodyProfile {
        internal string Rig;
        internal float Height, Walk, Run, Sprint, Mass;
        internal bool Hologram;
        internal float EyeScale = 2.05f, EyeOut = 0.45f;
        internal bool TeamTint = true;
    }
    public sealed class RhinoBody    : MeshyBody { }
    public sealed class ScorpionBody : MeshyBody { }
    public sealed class MysterioBody : MeshyBody { }
    public sealed class HulkBody     : MeshyBody { }
}
