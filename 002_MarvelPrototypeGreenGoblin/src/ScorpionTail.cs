using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace MarvelPrototype.GreenGoblin
{
    /// <summary>The Scorpion's metal tail: repeated articulated plates between a rigid root and
    /// joint and the polished stinger — never a stretched cylinder. One curve is followed by all
    /// segments; arc intervals come from the baked part lengths. The character simulation owns
    /// the target; this object owns the path.</summary>
    internal sealed class ScorpionTail
    {
        /// <summary>
        /// Builds the chain by repeating middle plates until the total reaches the requested
        /// length.
        /// </summary>
        internal ScorpionTail(MeshyBody owner, float length)
        {
            body = owner;
            thick = owner.S * 1.1f;
            var pack = TexturedPack.Get("ScorpionTail.bin", "ScorpionTail_Base.png", "ScorpionTail_MS.png");
            root = new GameObject("Scorpion_Tail_" + owner.Self.Id).transform;
            // mesh segments in curve order; chain plates are repeated to reach the length,
            // the stinger always ends the chain
            var order = pack.Names.OrderBy(n => n.StartsWith("Sting")
                ? 99 : int.Parse(n.Substring(3, 2), CultureInfo.InvariantCulture)).ToList();
            // Each part name holds its baked length after the first underscore, scaled by tail
            // thickness.
            var lengthOf = new System.Func<string, float>(n => float.Parse(n.Split('_')[1].Substring(1),
                CultureInfo.InvariantCulture) * thick);
            string stingerName = order.Last();
            // The first plate is the fixed root and is not repeated, so it is left out of the
            // chain.
            var chain = order.Where(n => n.StartsWith("Seg") && !n.StartsWith("Seg00")).ToList();
            var repeats = chain.ToDictionary(p => p, p => 1);
            float sum = lengthOf(order[0]) + lengthOf(stingerName) + chain.Sum(lengthOf);
            int guard = 0;
            // Plates are added in turn until the sum is within 0.02 m of the target; the guard
            // caps this at 200 passes.
            while (sum < length - 0.02f && guard++ < 200)
                foreach (var p in chain)
                {
                    if (sum >= length - 0.02f) break;
                    repeats[p]++;
                    sum += lengthOf(p);
                }
            var parts = new List<string> { order[0] };
            foreach (var p in chain) for (int i = 0; i < repeats[p]; i++) parts.Add(p);
            parts.Add(stingerName);
            foreach (var name in parts)
            {
                var t = pack.Part(name, root, "Scorpion_TailPart");
                t.localScale = Vector3.one * thick;
                segs.Add(new Seg { Part = name, Length = lengthOf(name), View = t });
            }
            Length = segs.Sum(s => s.Length);
            var tip = stingerName.Split('_');
            // The stinger's name also holds the local position of its tip, used for StingPoint.
            tipLocal = new Vector3(
                float.Parse(tip[2].Substring(1), CultureInfo.InvariantCulture),
                float.Parse(tip[3], CultureInfo.InvariantCulture),
                float.Parse(tip[4], CultureInfo.InvariantCulture));
            Built++;
        }

        readonly MeshyBody body;
        readonly Transform root;
        readonly float thick;
        readonly List<Seg> segs = new List<Seg>();
        Vector3 tipLocal;
        internal float Length;
        internal int Segments => segs.Count;

        /// <summary>The tail socket on the hips and its outward direction.</summary>
        internal Vector3 Socket(out Vector3 dir)
        {
            var a = body.Rig.Find("TailSocket");
            var hips = body.SkinBones[body.Rig.Bone("Hips")];
            // Without a socket on the rig, a spot behind the hips is used, pointing back and
            // slightly up.
            if (a == null)
            {
                dir = -body.Forward + Vector3.up * 0.35f;
                return hips.position - body.Forward * 0.15f * body.S;
            }
            dir = hips.TransformDirection(a.Forward).normalized;
            return hips.TransformPoint(a.Local);
        }

        internal Vector3 StingPoint =>
            segs[segs.Count - 1].View.TransformPoint(tipLocal);

        /// <summary>Direction the stinger points at the end of the curve.</summary>
        internal Vector3 TargetDir = Vector3.forward;

        internal Vector3 Target;
        internal Vector3 Tip;
        internal Vector3 TipVelocity;
        internal bool Limp;
        internal float MaxSpeed = 9f;
        Vector3 smoothTip;
        bool started;
        internal static int Built;

        // the polyline of the current pose; reused each frame (no allocation)
        readonly Vector3[] poly = new Vector3[33];
        readonly float[] arc = new float[33];

        internal Vector3 PointAt(float t)
        {
            t = Mathf.Clamp01(t);
            float target = t * Length;
            for (int i = 1; i < poly.Length; i++)
                if (arc[i] >= target)
                {
                    float k = (target - arc[i - 1])
                              / Mathf.Max(0.0001f, arc[i] - arc[i - 1]);
                    return Vector3.Lerp(poly[i - 1], poly[i], k);
                }
            return poly[poly.Length - 1];
        }

        internal void Step(float dt)
        {
            Vector3 dir;
            var s0 = Socket(out dir);
            if (Limp) { dir.y = 0f; dir = dir.sqrMagnitude > 1e-4f ? dir.normalized - Vector3.up * 0.35f : -body.Forward; }
            // the point the stinger approaches: its target, clamped inside the reachable shell
            var tgt = Target;
            var to = tgt - s0;
            // Only 92% of the length is reachable, leaving the chain some slack and never pulled
            // straight.
            float reach = Length * 0.92f;
            if (to.magnitude > reach) tgt = s0 + to.normalized * reach;
            // keep the stinger out of the character: a ball around the chest
            var chest = body.Chest;
            var away = tgt - chest;
            float clear = 0.55f * body.S;
            if (away.magnitude < clear)
                tgt = chest + (away.sqrMagnitude > 1e-4f ? away.normalized : -body.Forward) * clear;
            var floor = body.Position.y + 0.12f * body.S;
            if (tgt.y < floor) tgt.y = floor;
            // On the first step the tip appears at its target at rest instead of flying in from
            // the origin.
            if (!started) { started = true; smoothTip = tgt; TipVelocity = Vector3.zero; }
            // The wanted speed is capped at MaxSpeed, and the change each step is capped too, e.g.
            // MaxSpeed 9 allows 123 m/s² of acceleration.
            var want = Vector3.ClampMagnitude(Vector3.ClampMagnitude(
                (tgt - smoothTip) / Mathf.Max(dt, 0.001f), MaxSpeed) - TipVelocity, (MaxSpeed * 7f + 60f) * dt);
            TipVelocity += want;
            smoothTip += TipVelocity * dt;
            Tip = smoothTip;
            Lay(s0, dir, Tip, TargetDir);
        }

        void Lay(Vector3 p0, Vector3 d0, Vector3 p3, Vector3 d3)
        {
            d0 = d0.normalized;
            d3 = d3.sqrMagnitude > 1e-4f ? d3.normalized : (p3 - p0).normalized;
            // control-arm length: long enough to look like a grown structure (never a hose) yet
            // short enough for the chain to be reachable; binary-searched so the curve's internal
            // length never falls under the chain length (which would strand the last segment)
            float lo = 0f, hi = Length * 1.2f, k = Length * 0.4f;
            // Ten halvings of a range of 1.2 times the length give an arm length to about 0.1% of
            // that range.
            for (int it = 0; it < 10; it++)
            {
                k = (lo + hi) * 0.5f;
                // The far arm is 0.8 of the near one, so the stinger end bends more tightly.
                Sample(p0, p0 + d0 * k, p3 - d3 * k * 0.8f, p3);
                if (arc[arc.Length - 1] < Length) lo = k; else hi = k;
            }
            float acc = 0f;
            // continuity: every plate follows the previous one's rotation (twist propagates
            // along the chain); the socket direction anchors the frame
            var roll = Vector3.Cross(d0, body.Right);
            if (roll.sqrMagnitude < 1e-4f) roll = Vector3.up;
            roll.Normalize();
            Vector3 prev = d0, at = PointAt(0f);
            foreach (var seg in segs)
            {
                acc += seg.Length;
                Vector3 next = PointAt(Mathf.Min(1f, acc / Length));
                var dir = next - at;
                // Where points coincide, the plate keeps the previous direction instead of a zero
                // vector.
                if (dir.sqrMagnitude < 1e-6f) dir = prev;
                dir.Normalize();
                roll = Quaternion.FromToRotation(prev, dir) * roll;
                roll = Vector3.ProjectOnPlane(roll, dir).normalized;
                // If twisting leaves the up vector nearly along the plate, world up is projected
                // in its place.
                if (roll.sqrMagnitude < 0.5f) roll = Vector3.ProjectOnPlane(Vector3.up, dir).normalized;
                seg.View.SetPositionAndRotation(at, Quaternion.LookRotation(dir, roll));
                prev = dir;
                at = next;
            }
        }

        // evaluate the polyline cubic (cumulative arc length in `arc` for distance->point)
        void Sample(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            arc[0] = 0f;
            for (int i = 0; i < poly.Length; i++)
            {
                float t = i / (float)(poly.Length - 1);
                float u = 1f - t;
                // This is the Bernstein form of a cubic Bezier, the same curve PointAt walks by
                // arc length.
                poly[i] = u * u * u * a + 3f * u * u * t * b + 3f * u * t * t * c + t * t * t * d;
                if (i > 0) arc[i] = arc[i - 1] + (poly[i] - poly[i - 1]).magnitude;
            }
        }

        internal void Dispose()
        {
            if (root) Object.Destroy(root.gameObject);
        }

        sealed class Seg
        {
            internal string Part;
            internal float Length;
            internal Transform View;
        }
    }
}
