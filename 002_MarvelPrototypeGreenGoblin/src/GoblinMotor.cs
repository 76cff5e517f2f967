/*
 * Suspends a unit's own locomotion so its limbs can be driven by force, then puts it back. Begin
 * disables the listed behaviours, zeroes matching float fields and weapon damage, turns off
 * gravity and lifts any constraints, saving each prior value in its own store. Pose then pulls a
 * limb toward a target point. Fall and Dead give gravity back and restore the zeroed fields, and
 * Fall also holds fall damage off until RestoreFallDamage. Regrip turns gravity off again, and
 * Restore puts everything back so Begin can run again.
 */
namespace MarvelPrototype.GreenGoblin {
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

// Owns the goblin's physical state.
internal sealed class GoblinMotor {
    readonly GUnit u;
    /// <summary>
    /// Each entry pairs an object and one of its float fields with the value it held before Mute
    /// zeroed it.
    /// </summary>
    readonly List<KeyValuePair<KeyValuePair<object, FieldInfo>, float>> muted = new List<KeyValuePair<KeyValuePair<object, FieldInfo>, float>>();
    bool begun;
    bool fallDamage;
    bool fallDamageKnown;
    internal readonly Rigidbody Left, Right, Torso;
    /// <summary>
    /// Shared by all motors, this counts the bodies whose constraints Begin cleared, and nothing
    /// here lowers it.
    /// </summary>
    internal static int Unlocked;
    /// <summary>
    /// Begin fills this in, for example "Balance,StepHandler muted floats=0".
    /// </summary>
    internal string Taken = "";

    readonly Dictionary<Behaviour, bool> behaviours = new Dictionary<Behaviour, bool>();
    readonly Dictionary<Component, float> weapons = new Dictionary<Component, float>();
    readonly Dictionary<Rigidbody, bool> gravity = new Dictionary<Rigidbody, bool>();
    readonly Dictionary<Rigidbody, RigidbodyConstraints> constraints = new Dictionary<Rigidbody, RigidbodyConstraints>();

    // Each is identified by its type name, and found anywhere inside the unit.
    static readonly string[] Owned = {
        "Balance", "AnimationHandler", "StandingHandler", "GravityHandler", "MovementHandler",
        "RotationHandler", "StepHandler", "FootSupport", "SetAnimationByInput",
        "DodgeMove", "WeaponHandler", "CollisionWeapon"
    };

    static readonly string[] Muted = { };

    /// <summary>
    /// Only behaviours whose type name is in Muted are touched, so with that list empty nothing is
    /// recorded.
    /// </summary>
    void Mute() {
        foreach (Behaviour script in u.Unit.GetComponentsInChildren<Behaviour>(true)) {
            if (script == null || !Muted.Contains(script.GetType().Name)) continue;
            // Walks from the concrete type up through its base classes and stops before
            // MonoBehaviour, because DeclaredOnly returns only the fields each level declares
            // itself.
            for (Type type = script.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
                foreach (FieldInfo f in type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)) {
                    if (f.FieldType != typeof(float)) continue;
                    string name = f.Name.ToLowerInvariant();
                    // The match is case-insensitive, so both "jumpForce" and "SpeedMultiplier"
                    // qualify.
                    if (!name.Contains("multiplier") && !name.Contains("force")) continue;
                    muted.Add(new KeyValuePair<KeyValuePair<object, FieldInfo>, float>(
                        new KeyValuePair<object, FieldInfo>(script, f), (float)f.GetValue(script)));
                    f.SetValue(script, 0f);
                }
        }
    }

    internal void Unmute() {
        foreach (KeyValuePair<KeyValuePair<object, FieldInfo>, float> e in muted)
            if (e.Key.Key as UnityEngine.Object) e.Key.Value.SetValue(e.Key.Key, e.Value);
        muted.Clear();
    }
    internal int MutedCount { get { return muted.Count; } }

    internal GoblinMotor(GUnit unit) {
        u = unit;
        Left = Body(u.LeftHand); Right = Body(u.RightHand); Torso = Body(u.Torso);
        Type weapon = R.Type("CollisionWeapon");
        if (weapon != null)
            foreach (Component c in u.Unit.GetComponentsInChildren(weapon, true))
                weapons[c] = R.Get<float>(c, "damage", 0f);
    }

    // The limbs carry the Rigidbodies.
    static Rigidbody Body(Transform t) {
        if (!t) return null;
        // Falls back to a parent's body when the limb has none of its own.
        return t.GetComponent<Rigidbody>() ?? t.GetComponentInParent<Rigidbody>();
    }

    /// <summary>
    /// Runs only once until Restore resets the guard, so a second call cannot overwrite the saved
    /// originals with values that are already disabled.
    /// </summary>
    internal void Begin() {
        if (begun) return;
        begun = true;
        List<string> seen = new List<string>();
        foreach (Behaviour script in u.Unit.GetComponentsInChildren<Behaviour>(true))
            if (script && Owned.Contains(script.GetType().Name)) {
                behaviours[script] = script.enabled;
                script.enabled = false;
                seen.Add(script.GetType().Name);
            }
        Mute();
        foreach (Component c in weapons.Keys.ToArray())
            if (c) R.Set(c, "damage", 0f);
        foreach (Rigidbody b in u.Bodies)
            if (b) {
                gravity[b] = b.useGravity;
                b.useGravity = false;
                // Only bodies that had constraints are recorded, so Restore leaves free bodies
                // alone.
                if (b.constraints != RigidbodyConstraints.None) {
                    constraints[b] = b.constraints;
                    b.constraints = RigidbodyConstraints.None;
                    ++Unlocked;
                }
            }
        Taken = string.Join(",", seen.Distinct().ToArray()) + " muted floats=" + muted.Count;
    }

    /// <summary>
    /// Gravity comes back, but the saved flags are kept so Restore can apply them again later.
    /// </summary>
    internal void Fall() {
        foreach (KeyValuePair<Rigidbody, bool> e in gravity)
            if (e.Key) e.Key.useGravity = e.Value;
        Unmute();
        object was = R.Get(u.Data, "takeFallDamage");
        // Only the first value seen is kept, because a later Fall would otherwise save the false
        // it wrote itself.
        if (was is bool) { if (!fallDamageKnown) { fallDamage = (bool)was; fallDamageKnown = true; } R.Set(u.Data, "takeFallDamage", false); }
    }

    internal void Restore(float meleeMultiplier) {
        foreach (KeyValuePair<Rigidbody, RigidbodyConstraints> e in constraints)
            if (e.Key) e.Key.constraints = e.Value;
        constraints.Clear();
        foreach (KeyValuePair<Rigidbody, bool> e in gravity)
            if (e.Key) e.Key.useGravity = e.Value;
        gravity.Clear();
        Unmute();
        foreach (KeyValuePair<Behaviour, bool> e in behaviours)
            if (e.Key) e.Key.enabled = e.Value;
        behaviours.Clear();
        foreach (KeyValuePair<Component, float> e in weapons)
            if (e.Key) R.Set(e.Key, "damage", e.Value * meleeMultiplier);
        begun = false;
    }

    /// <summary>
    /// Turns gravity off without saving the current flags and relies on the ones Begin stored.
    /// </summary>
    internal void Regrip() {
        foreach (Rigidbody b in u.Bodies)
            if (b) b.useGravity = false;
    }

    // The fall is over: the saved fall-damage flag goes back.
    internal void RestoreFallDamage() {
        if (fallDamageKnown) { R.Set(u.Data, "takeFallDamage", fallDamage); fallDamageKnown = false; }
    }

    // The unit is dead: every gravity flag goes back and the muted fields are restored.
    internal void Dead() {
        foreach (KeyValuePair<Rigidbody, bool> e in gravity)
            if (e.Key) e.Key.useGravity = e.Value;
        gravity.Clear();
        Unmute();
    }

    internal void Pose(Rigidbody limb, Vector3 point, Vector3 carrier, float power) {
        if (!limb || limb.isKinematic || !GoblinRules.Finite(point)) return;
        // Springs the limb toward the point with gain 70 and damps it by its velocity relative to
        // the carrier with gain 11. A target 1 m ahead, with the limb moving along with the
        // carrier, gives 70. With a power of 30 that is clamped to 30 and applied as acceleration.
        Vector3 f = (point - limb.position) * 70f - (limb.velocity - carrier) * 11f;
        if (GoblinRules.Finite(f)) limb.AddForce(Vector3.ClampMagnitude(f, power), ForceMode.Acceleration);
    }
}
}
