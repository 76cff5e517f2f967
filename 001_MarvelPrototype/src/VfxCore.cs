/*
 * Holds the state of a single VFX item, while a MonoBehaviour drives the shared MarvelVfx system:
 * it calls Tick once per frame and Release when the runner is destroyed.
 */
using System;
using UnityEngine;

namespace MarvelPrototype
{
    internal sealed class VfxItem
    {
        internal VfxKind Kind;
        internal GameObject Root;
        internal Transform A, B;
        internal MeshRenderer[] Renderers;
        internal Material Material;
        internal Vector3 Velocity, Spin, Anchor, Axis;
        internal float Born, Life, Size, Phase, Seed;
        internal Color Color;
        internal Transform Follow;
        internal bool Active;
        internal Func<bool> Alive;
    }

    /// <summary>Per-frame driver for Marvel VFX; releases them when destroyed.</summary>
    public sealed class MarvelVfxRunner : MonoBehaviour
    {
        /// <summary>
        /// LateUpdate runs after every Update, so positions set during Update are final for the
        /// frame when Tick runs.
        /// </summary>
        void LateUpdate() { MarvelVfx.Tick(); }
        void OnDestroy() { MarvelVfx.Release(); }
    }
}
