// Wolverine's look: the yellow/blue wardrobe form and his 2x3 adamantium claws, which extend and retract from the back of each hand.
using UnityEngine;

namespace MarvelPrototype
{
    [DefaultExecutionOrder(915)]
    internal sealed class WolverineVisual : MonoBehaviour
    {
        internal UnitRef Self;
        private WobblerWardrobe art;
        private NativeHeroRig rig;
        private Material adamantium;
        private Mesh blade;
        private readonly Transform[] claws = new Transform[6];
        private readonly float[] extension = new float[2];
        private bool wanted, disposed;

        // Claw length, spacing, width and thickness at scale 1.
        private const float Length = 0.30f, Spacing = 0.028f, Width = 0.024f, Thickness = 0.008f;

        internal void Build(UnitRef u)
        {
            Self = u;
            art = WobblerWardrobe.Capture(u);
            art.Use(WobblerForm.Wolverine, 1f);
            rig = NativeHeroRig.For(u);
            adamantium = new Material(Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse"))
            {
                name = "Wolverine_Adamantium",
                color = new Color32(200, 206, 214, 255)
            };
            adamantium.SetFloat("_Metallic", 0.95f);
            adamantium.SetFloat("_Glossiness", 0.85f);
            blade = Blade();
            for (int i = 0; i < claws.Length; i++)
            {
                var go = new GameObject("Marvel_Wolverine_Claw_" + (i < 3 ? "L" : "R") + (i % 3));
                go.AddComponent<MeshFilter>().sharedMesh = blade;
                go.AddComponent<MeshRenderer>().sharedMaterial = adamantium;
                go.SetActive(false);
                claws[i] = go.transform;
            }
        }

        /// <summary>Extend (true) or retract; the first extension from sheathed goes snikt.</summary>
        internal void Claws(bool extend)
        {
            if (extend && !wanted && Self != null && Mathf.Max(extension[0], extension[1]) < 0.5f)
            {
                Vector3 at = rig != null && rig.WristR != null ? rig.WristR.Point : Self.Position;
                HeroAudio.Play(HeroSound.Snikt, at, 0.5f, Random.Range(0.95f, 1.1f));
            }
            wanted = extend;
        }

        /// <summary>0 sheathed, 1 fully out.</summary>
        internal float Extension(bool left) { return extension[left ? 0 : 1]; }

        /// <summary>Claw i (0..2) of a hand: it leaves the back of the hand between the knuckles
        /// and points along the forearm, fanning slightly; its length follows the extension.</summary>
        internal void Claw(bool left, int i, out Vector3 basePoint, out Vector3 tip)
        {
            NativeLimbAnchor wrist = rig == null ? null : left ? rig.WristL : rig.WristR;
            if (wrist == null || !wrist.Body) { basePoint = tip = Self != null ? Self.Position : Vector3.zero; return; }
            float s = Self.Scale;
            Vector3 palm = wrist.Point;
            Vector3 along = palm - wrist.Body.position;
            if (along.sqrMagnitude < 1e-6f) along = Self.Forward;
            along.Normalize();
            // The back of the hand is the hand's up, kept square to the forearm.
            Vector3 back = Vector3.ProjectOnPlane(wrist.Up, along);
            if (back.sqrMagnitude < 1e-6f) back = Vector3.ProjectOnPlane(Vector3.up, along);
            if (back.sqrMagnitude < 1e-6f) back = Vector3.ProjectOnPlane(Self.Forward, along);
            back.Normalize();
            // Mirrored per hand, so claw 0 is on the same side of each fist.
            Vector3 side = Vector3.Cross(along, back) * (left ? -1f : 1f);
            float k = i - 1;
            basePoint = palm + back * 0.035f * s + side * k * Spacing * s;
            Vector3 dir = (along + side * k * 0.08f + back * 0.04f).normalized;
            tip = basePoint + dir * Length * s * extension[left ? 0 : 1];
        }

        private void Update()
        {
            if (disposed || Self == null) return;
            // Snikt is quick (about 0.11 s); sheathing takes 0.2 s. A hand whose carrier is gone
            // keeps its claws in.
            for (int h = 0; h < 2; h++)
            {
                NativeLimbAnchor wrist = rig == null ? null : h == 0 ? rig.WristL : rig.WristR;
                float goal = wanted && wrist != null && wrist.Body ? 1f : 0f;
                extension[h] = Mathf.MoveTowards(extension[h], goal, Time.deltaTime * (goal > extension[h] ? 9f : 5f));
            }
        }

        private void LateUpdate()
        {
            if (disposed || Self == null || !Self.Unit) return;
            float s = Self.Scale;
            for (int c = 0; c < claws.Length; c++)
            {
                Transform t = claws[c]; if (!t) continue;
                bool left = c < 3;
                float e = extension[left ? 0 : 1];
                bool show = e > 0.02f;
                if (t.gameObject.activeSelf != show) t.gameObject.SetActive(show);
                if (!show) continue;
                Claw(left, c % 3, out Vector3 b, out Vector3 tip);
                Vector3 dir = tip - b;
                if (dir.sqrMagnitude < 1e-8f) continue;
                NativeLimbAnchor wrist = left ? rig.WristL : rig.WristR;
                // The blade's width lies along the back of the hand, its thin edge sideways.
                t.SetPositionAndRotation(b, Quaternion.LookRotation(dir, wrist.Up));
                t.localScale = new Vector3(Thickness * s, Width * s, dir.magnitude);
            }
        }

        /// <summary>A unit blade along +z: a flat diamond at the base narrowing to a point.</summary>
        private static Mesh Blade()
        {
            var m = new Mesh { name = "Marvel_Wolverine_Claw" };
            m.vertices = new[] {
                new Vector3(0.5f, 0f, 0f), new Vector3(0f, 0.5f, 0f), new Vector3(-0.5f, 0f, 0f), new Vector3(0f, -0.5f, 0f),
                new Vector3(0f, 0.15f, 1f)
            };
            m.triangles = new[] { 0, 1, 4, 1, 2, 4, 2, 3, 4, 3, 0, 4, 0, 2, 1, 0, 3, 2 };
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        private void OnDestroy()
        {
            disposed = true;
            foreach (Transform t in claws) if (t) Destroy(t.gameObject);
            if (blade) Destroy(blade);
            if (adamantium) Destroy(adamantium);
        }
    }
}
