/*
 * Runs a capped pool of at most 48 LineRenderers, parented under one persistent root object, that
 * draw Galactus energy lines. Acquire either reuses a free pooled line or creates a new one,
 * resets it and marks it busy. An untimed line is held by its caller and placed with Segment. Arc
 * and Ring instead set an end time and leave the line to Tick, which runs from the runner's
 * LateUpdate. Tick fades timed lines, grows rings and frees expired lines, and when World.InBattle
 * is false it frees every busy line. Ensure builds the root, runner and shared material on first
 * use, and Dispose tears them down so the next Acquire rebuilds them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MarvelPrototype
{
    /// <summary>Steps the pooled Galactus line effects once per frame in LateUpdate.</summary>
    public sealed class GalactusFxRunner : MonoBehaviour
    {
        private void LateUpdate() { GalactusFx.Tick(); }
    }

internal sealed class GalactusLine
    {
        internal LineRenderer Line;
        /// <summary>
        /// End is read only for lines with Timed set, and Born is the start of the fade that Tick
        /// computes.
        /// </summary>
        internal float End;
        internal float Born;
        internal float Width;
        internal Color Color;
        internal bool Timed;
        internal bool Ring;
        /// <summary>
        /// Busy means a caller or Tick owns the line; free lines stay in the pool inactive.
        /// </summary>
        internal bool Busy;
        internal Vector3 Center;
        internal float Radius;
    }

    internal static class GalactusFx
    {
        private static readonly List<GalactusLine> pool = new List<GalactusLine>();
        private const int MaxLines = 48;
        private static Material material;
        private static GameObject root;

        private static void Ensure()
        {
            // Unity's bool conversion treats a destroyed root as missing, so the root, runner and
            // material are rebuilt after Dispose or scene teardown.
            if (root) return;
            root = new GameObject("Marvel_Galactus_FX");
            // Keeps the pool and runner alive across scene loads.
            UnityEngine.Object.DontDestroyOnLoad(root);
            root.AddComponent<GalactusFxRunner>();
            // Falls back to the Standard shader when Sprites/Default cannot be found.
            material = new Material(Shader.Find("Sprites/Default") ?? Shader.Find("Standard")) { name = "Marvel_Galactus_Energy" };
        }

        internal static GalactusLine Acquire(Color color, float width, int points = 2)
        {
            Ensure();
            GalactusLine line = null;
            // Entries whose renderer was destroyed are skipped but stay in the list, so they still
            // count toward MaxLines.
            for (int i = 0; i < pool.Count; i++)
                if (!pool[i].Busy && pool[i].Line) { line = pool[i]; break; }
            if (line == null)
            {
                // A full pool yields null, so every caller must handle a missing line.
                if (pool.Count >= MaxLines) return null;
                var go = new GameObject("Marvel_Galactus_Line");
                go.transform.SetParent(root.transform, false);
                var lr = go.AddComponent<LineRenderer>();
                lr.sharedMaterial = material;
                lr.useWorldSpace = true;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
                lr.numCapVertices = 4;
                line = new GalactusLine { Line = lr };
                pool.Add(line);
            }
            // A reused line keeps its previous state, so the timed, ring and loop flags are
            // cleared here; otherwise a recycled ring would keep regrowing.
            line.Busy = true;
            line.Timed = false;
            line.Ring = false;
            line.Line.loop = false;
            line.Color = color;
            line.Width = width;
            line.Born = Time.time;
            line.Line.positionCount = points;
            line.Line.widthMultiplier = width;
            line.Line.startColor = line.Line.endColor = color;
            line.Line.gameObject.SetActive(true);
            return line;
        }

        internal static void Release(GalactusLine l)
        {
            if (l == null) return;
            l.Busy = false;
            // Only hides the line, and it stays in the pool for reuse.
            if (l.Line) l.Line.gameObject.SetActive(false);
        }

        internal static void Segment(GalactusLine l, Vector3 a, Vector3 b)
        {
            if (l == null || !l.Line) return;
            // Forces two points even if the line was acquired with more.
            l.Line.positionCount = 2;
            l.Line.SetPosition(0, a);
            l.Line.SetPosition(1, b);
        }

        /// <summary>Fire-and-forget jagged lightning arc.</summary>
        internal static void Arc(Vector3 a, Vector3 b, Color c, float width, float life)
        {
            if (!World.InBattle) return;
            var l = Acquire(c, width, 9);
            if (l == null) return;
            l.Timed = true;
            l.End = Time.time + life;
            var along = b - a;
            // The side offset is horizontal and perpendicular to the arc; a vertical arc gives a
            // zero cross product, so it falls back to world right.
            var side = Vector3.Cross(along, Vector3.up).normalized;
            if (side.sqrMagnitude < 0.01f) side = Vector3.right;
            for (int i = 0; i < 9; i++)
            {
                float t = i / 8f;
                // Endpoints stay exact. Interior points jitter sideways by up to ±6% and
                // vertically by up to ±3% of the length, so a 10 m arc bends by at most 0.6 m and
                // 0.3 m.
                float jag = (i == 0 || i == 8) ? 0f : (UnityEngine.Random.value - 0.5f) * along.magnitude * 0.12f;
                l.Line.SetPosition(i, Vector3.Lerp(a, b, t) + side * jag + Vector3.up * (UnityEngine.Random.value - 0.5f) * along.magnitude * 0.06f);
            }
        }

        /// <summary>Fire-and-forget expanding pulse ring on the ground plane.</summary>
        internal static void Ring(Vector3 center, float radius, Color c, float width, float life)
        {
            if (!World.InBattle) return;
            var l = Acquire(c, width, 49);
            if (l == null) return;
            l.Timed = true;
            l.Ring = true;
            l.End = Time.time + life;
            l.Center = center + Vector3.up * 0.3f;
            l.Radius = radius;
            l.Line.loop = true;
            // The ring starts almost as a point, and Tick then widens it.
            SetRing(l, 0.05f);
        }

        private static void SetRing(GalactusLine l, float r)
        {
            for (int i = 0; i < 49; i++)
            {
                // The angle uses i/48, so point 48 lands on point 0 and closes the loop.
                float a = i / 48f * Mathf.PI * 2f;
                l.Line.SetPosition(i, l.Center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r);
            }
        }

        /// <summary>Steps every timed line; called from the runner in LateUpdate.</summary>
        internal static void Tick()
        {
            float now = Time.time;
            bool inBattle = World.InBattle;
            for (int i = 0; i < pool.Count; i++)
            {
                var l = pool[i];
                if (!l.Busy || !l.Line) continue;
                // Untimed lines are only freed here when battle ends; otherwise their holder must
                // release them.
                if (!l.Timed) { if (!inBattle) Release(l); continue; }
                if (now >= l.End || !inBattle) { l.Line.loop = false; Release(l); continue; }
                // u is elapsed life from 0 to 1, and the 0.01 floor avoids dividing by zero. For a
                // 2 s life at 0.5 s, u is 0.25, alpha is scaled by 0.75, the ring radius is Radius
                // × 0.5 and the width is Width × 0.85.
                float u = Mathf.Clamp01((now - l.Born) / Mathf.Max(0.01f, l.End - l.Born));
                var c = l.Color;
                c.a *= 1f - u;
                l.Line.startColor = l.Line.endColor = c;
                if (l.Ring)
                {
                    SetRing(l, l.Radius * Mathf.Sqrt(u));
                    l.Line.widthMultiplier = l.Width * (1f - u * 0.6f);
                }
            }
        }

        /// <summary>
        /// Hides every busy line but keeps the objects for reuse.
        /// </summary>
        internal static void ReleaseAll()
        {
            for (int i = 0; i < pool.Count; i++)
                if (pool[i].Busy) Release(pool[i]);
        }

        /// <summary>
        /// Holders of old GalactusLine references see a destroyed Line afterwards, and Segment and
        /// Release check for that.
        /// </summary>
        internal static void Dispose()
        {
            for (int i = 0; i < pool.Count; i++)
                if (pool[i].Line) UnityEngine.Object.Destroy(pool[i].Line.gameObject);
            pool.Clear();
            if (material) UnityEngine.Object.Destroy(material);
            material = null;
            if (root) UnityEngine.Object.Destroy(root);
            root = null;
        }
    }
}
