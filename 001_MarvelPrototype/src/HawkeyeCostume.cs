/*
 * Hides a unit's stock weapon and glove meshes while leaving anything under a "Marvel_"-prefixed
 * object visible. It also works out which of the unit's rigidbodies serve as hip, torso, head,
 * hands and feet. The visibility component records each renderer's original forceRenderingOff flag
 * the first time it hides it, forces the flag on every LateUpdate, rescans for new equipment every
 * 0.35 unscaled seconds, and writes the recorded flags back when destroyed. The rig is built once
 * per unit and cached on it, and no rigidbody is assigned to more than one part.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

namespace MarvelPrototype
{
    /// <summary>
    /// Order 1200 makes this LateUpdate run after components with the default order, so the forced
    /// flags are the last word in each frame.
    /// </summary>
    [DefaultExecutionOrder(1200)]
    public sealed class NativeEquipmentVisibility : MonoBehaviour
    {
        private UnitRef unit;
        private float next;
        /// <summary>
        /// Maps each hidden renderer to its forceRenderingOff value from before it was first
        /// hidden; entries stay until OnDestroy writes these values back.
        /// </summary>
        private readonly Dictionary<Renderer, bool> hidden = new Dictionary<Renderer, bool>();
        /// <summary>
        /// Reuses a component already on the unit's object, so a second Attach only rebinds the
        /// unit and rescans; the immediate Refresh and Apply hide equipment before the first
        /// LateUpdate.
        /// </summary>
        internal static void Attach(UnitRef u)
        {
            NativeEquipmentVisibility component = u.Unit.GetComponent<NativeEquipmentVisibility>();
            if (!component) component = u.Unit.gameObject.AddComponent<NativeEquipmentVisibility>();
            component.unit = u;
            component.Refresh(); component.Apply();
        }
        private bool Authored(Transform t)
        {
            // Walks from t up to, but not including, this component's transform (the unit root);
            // any ancestor whose name starts with "Marvel_" marks the object as content that must
            // stay visible.
            for (; t && t != transform; t = t.parent) if (t.name.StartsWith("Marvel_", StringComparison.Ordinal)) return true;
            return false;
        }
        private void Hide(Renderer r)
        {
            // Only the first sighting is stored, so the recorded flag is the pre-hide value even
            // though Apply sets it true every frame afterwards.
            if (r && !Authored(r.transform) && !hidden.ContainsKey(r)) hidden.Add(r, r.forceRenderingOff);
        }
        private void Refresh()
        {
            if (unit == null || !unit.Unit) return;
            object handler = R.Get(unit.Data, "weaponHandler");
            foreach (string field in new[] { "leftWeapon", "rightWeapon" }) {
                object value = R.Get(handler, field);
                Component component = value as Component;
                GameObject go = component ? component.gameObject : value as GameObject;
                // Each weapon slot may hold a Component or a GameObject; the scene check skips
                // objects outside a loaded scene, such as prefab assets.
                if (go && go.scene.IsValid() && !Authored(go.transform)) foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true)) Hide(r);
            }
            Type type = R.Type("CollisionWeapon");
            // If the CollisionWeapon type cannot be resolved, this pass is skipped.
            if (type != null) foreach (Component c in unit.Unit.GetComponentsInChildren(type, true)) if (c && !Authored(c.transform)) foreach (Renderer r in c.GetComponentsInChildren<Renderer>(true)) Hide(r);
            // Any renderer with an ancestor below the unit root whose name contains "boxing" or
            // "glove" in any case, for example "BoxingGlove_L", is hidden.
            foreach (Renderer r in unit.Unit.GetComponentsInChildren<Renderer>(true)) for (Transform p = r.transform; p && p != unit.Unit.transform; p = p.parent) { string n = p.name.ToLowerInvariant(); if (n.Contains("boxing") || n.Contains("glove")) { Hide(r); break; } }
            next = Time.unscaledTime + .35f;
        }
        private void Apply() { foreach (var pair in hidden) if (pair.Key) pair.Key.forceRenderingOff = true; }
        /// <summary>
        /// Rescans on the 0.35 s timer but reapplies every frame, so a flag reset elsewhere is
        /// forced back on within one frame.
        /// </summary>
        private void LateUpdate() { if (Time.unscaledTime >= next) Refresh(); Apply(); }
        /// <summary>
        /// Renderers destroyed since they were recorded are skipped.
        /// </summary>
        private void OnDestroy() { foreach (var pair in hidden) if (pair.Key) pair.Key.forceRenderingOff = pair.Value; hidden.Clear(); }
    }

    internal sealed class NativeHeroRig
    {
        private readonly UnitRef unit;
        internal readonly Rigidbody Hip, Torso, Head, Left, Right, FootL, FootR;
        internal readonly NativeLimbAnchor WristL, WristR, AnkleL, AnkleR;
        /// <summary>
        /// Creates the rig on first use and stores it on the unit, so later calls return the same
        /// instance.
        /// </summary>
        internal static NativeHeroRig For(UnitRef u) { return u.PhysicalRig ?? (u.PhysicalRig = new NativeHeroRig(u)); }
        /// <summary>
        /// Part skips bodies already in this set, so construction order settles contested bodies:
        /// hip first, then torso, head, feet and hands.
        /// </summary>
        private readonly HashSet<Rigidbody> taken = new HashSet<Rigidbody>();
        internal NativeHeroRig(UnitRef u)
        {
            unit = u; Hip = Pelvis(u); if (Hip) taken.Add(Hip);
            Torso = Part("torso", u.Torso, new Vector3(0, .4f, 0), .5f);
            Head = Part("head", u.Head, new Vector3(0, .92f, 0), .45f);
            FootL = Part("footLeft", u.LeftFoot, new Vector3(-.16f, -.87f, .015f), .43f);
            FootR = Part("footRight", u.RightFoot, new Vector3(.16f, -.87f, .015f), .43f);
            Left = Part("leftHand", u.LeftHand, new Vector3(-.69f, -.02f, .015f), .82f);
            Right = Part("rightHand", u.RightHand, new Vector3(.69f, -.02f, .015f), .82f);
            WristL = new NativeLimbAnchor(u, Left, true, false); WristR = new NativeLimbAnchor(u, Right, false, false);
            AnkleL = new NativeLimbAnchor(u, FootL, true, true); AnkleR = new NativeLimbAnchor(u, FootR, false, true);
            Launcher.LogInfo("Physical hero rig unit=" + u.Id + ": hip=" + Name(Hip) + ", torso=" + Name(Torso) + ", head=" + Name(Head) + ", hands=" + Name(Left) + "/" + Name(Right) + ", feet=" + Name(FootL) + "/" + Name(FootR));
        }
        private static string Name(Rigidbody b) { return b ? b.name : "bounded pose fallback"; }
        internal NativeLimbAnchor Anchor(Rigidbody b)
        {
            return b == Left ? WristL : b == Right ? WristR : b == FootL ? AnkleL : b == FootR ? AnkleR : null;
        }
        internal Vector3 Point(Rigidbody b)
        {
            // Hands and feet resolve to their limb anchor's point; any other body uses its own
            // position, and a missing one uses the unit position.
            NativeLimbAnchor anchor = Anchor(b); return anchor == null ? (b ? b.position : unit.Position) : anchor.Point;
        }
        /// <summary>
        /// Tries the named field on the unit data, then the fallback transform, then the nearest
        /// unclaimed body near where the part should sit relative to the hip.
        /// </summary>
        private Rigidbody Part(string field, Transform fallback, Vector3 offset, float radius)
        {
            Rigidbody b = Direct(R.Get(unit.Data, field));
            if (b && !taken.Contains(b)) { taken.Add(b); return b; }
            b = Direct(fallback); if (b && !taken.Contains(b)) { taken.Add(b); return b; }
            // A forward vector with squared length at or below 0.01 is replaced by world forward,
            // so LookRotation gets a usable direction.
            Quaternion rotation = Quaternion.LookRotation(unit.Forward.sqrMagnitude > .01f ? unit.Forward : Vector3.forward, Vector3.up);
            Vector3 expected = (Hip ? Hip.position : unit.Position) + rotation * offset * unit.Scale;
            // For the left hand at scale 1 the target is 0.69 to the hip's left, and bodies up to
            // 0.82 from it qualify; if none does, the part is null.
            Rigidbody nearest = unit.Bodies.Where(x => x && !taken.Contains(x) && Vector3.Distance(x.position, expected) <= radius * unit.Scale).OrderBy(x => (x.position - expected).sqrMagnitude).FirstOrDefault();
            if (nearest) taken.Add(nearest); return nearest;
        }
        internal static Rigidbody Pelvis(UnitRef u)
        {
            // Direct returns a plain C# null on failure, which lets ?? fall through to the data's
            // hip field, then the unit's Hip, then a bone found by the listed names.
            return Direct(u, R.Get(u.Data, "hip")) ?? Direct(u, u.Hip) ?? Direct(u, u.Bone("Hip", "hip", "M_Waist"));
        }
        private Rigidbody Direct(object value) { return Direct(unit, value); }
        /// <summary>
        /// Accepts a Rigidbody, a Component or a GameObject, and returns its Rigidbody only if it
        /// is in the owner's Bodies, so bodies of other objects are never taken.
        /// </summary>
        private static Rigidbody Direct(UnitRef owner, object value)
        {
            Rigidbody b = value as Rigidbody;
            if (!b) {
                Component component = value as Component;
                GameObject go = value as GameObject;
                if (component) b = component.GetComponent<Rigidbody>();
                else if (go) b = go.GetComponent<Rigidbody>();
            }
            return b && owner.Bodies.Contains(b) ? b : null;
        }
    }
}
