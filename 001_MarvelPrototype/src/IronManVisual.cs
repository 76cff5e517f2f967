/*
 * Dresses one unit in a segmented Stark suit and keeps the suit's extra parts placed on the body
 * each frame. Build loads the skins and creates the unarmoured body, twelve collapsible armour
 * shells (six regions each for the Nanotech and Hulkbuster suits), wings, thrusters and a reactor
 * light. Bind then attaches the rig to the motor's bones. Deploy is called with elapsed time to
 * unfold one suit, and Shift and ClearWeapons swap held gear. LateUpdate does nothing until both
 * Build and Bind have run; it then steps the rig and calls Align, which scales gear in and out and
 * switches the lamp off using the times kept in gearAt, clearAt and lampEnd. OnDestroy releases
 * what Build created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace MarvelPrototype
{
    /// <summary>
    /// Runs LateUpdate after scripts with a lower execution order, so placement uses their results
    /// from the same frame.
    /// </summary>
    [DefaultExecutionOrder(60)]
    public sealed class IronManVisual : MonoBehaviour
    {
        internal UnitRef Owner;
        internal PhysicalSkinRig Rig;
        internal IronManMotor Motor;
        internal Vector3 Aim = Vector3.forward;
        private static readonly string[] Regions = { "Chest", "Shoulders", "Arms", "Back", "Legs", "Helmet" };
        /// <summary>
        /// Indexed in the order of Regions, so nano[r] and buster[r] cover the same body region.
        /// </summary>
        private readonly SkinnedMeshRenderer[] nano = new SkinnedMeshRenderer[6];
        private readonly SkinnedMeshRenderer[] buster = new SkinnedMeshRenderer[6];
        private SkinnedMeshRenderer tony;
        /// <summary>
        /// Meshes created by Rig.Mesh for this unit; OnDestroy destroys them.
        /// </summary>
        private readonly List<Mesh> owned = new List<Mesh>();
        /// <summary>
        /// Extra width passed to Rig.Step. It stays 0 until a Hulkbuster deploy starts and becomes
        /// 1 once that deploy completes.
        /// </summary>
        private float busterWidth;
        private GameObject rightGear, leftGear, rack;
        private string gearName, leftName;
        /// <summary>
        /// gearAt is when the last Shift happened and drives the 0.22 s grow-in. A positive clearAt
        /// is the deadline of a pending retraction.
        /// </summary>
        private float gearAt, clearAt;
        private readonly GameObject[] wings = new GameObject[2];
        private readonly GameObject[] boots = new GameObject[2];
        private readonly NativeEquipmentPose[] grips = { new NativeEquipmentPose(), new NativeEquipmentPose() };
        private float wingAmount;
        private bool flying;
        private bool busterReady;
        private bool disposed;
        /// <summary>
        /// Parallel arrays captured once in Build, so every later restore returns renderers to
        /// their enabled state at that moment.
        /// </summary>
        private Renderer[] underlying;
        private bool[] underlyingState;
        /// <summary>
        /// Unit scale from Build, used by Size until a motor is bound.
        /// </summary>
        private float scale;
        /// <summary>
        /// Time after which Align switches the reactor lamp off.
        /// </summary>
        private float lampEnd;
        private bool preserveBanner;
        private bool coverComplete;
        private Material reactorGlow;
        private Material[] materials;
        private GameObject reactorLamp;
        private Light lamp;
        internal float Size { get { return Motor == null ? scale : Motor.Size; } }

        internal void Build(UnitRef unit, bool bannerPilot = false)
        {
            StarkAssets.Ensure();
            StarkAssets.Skin("TonyStark");
            foreach (string prefix in new[] { "Nanotech", "Hulkbuster" })
                foreach (string region in Regions)
                    StarkAssets.Skin(prefix + region);
            Owner = unit;
            preserveBanner = bannerPilot;
            scale = unit.Scale;
            Aim = unit.Forward;
            StarkAssets.Ensure();
            // Passing true includes inactive children, so their enabled flags are captured as
            // well.
            underlying = unit.Unit.GetComponentsInChildren<Renderer>(true);
            underlyingState = underlying.Select(r => r.enabled).ToArray();
            // Array.Clone is shallow: only slot 4 is replaced with a per-unit copy, so reactor
            // emission changes on this unit leave other units untouched.
            materials = (Material[])StarkAssets.Materials.Clone();
            reactorGlow = new Material(materials[4])
                { name = "Stark_PerUnit_Reactor" };
            materials[4] = reactorGlow;
            MeshAsset tonyAsset = StarkAssets.Skin("TonyStark");
            Rig = new PhysicalSkinRig(unit, tonyAsset, "Stark");
            Mesh tonyMesh = Rig.Mesh(tonyAsset, "Stark_TonyStark"); owned.Add(tonyMesh);
            tony = Rig.Renderer(tonyMesh, "TonyStark");
            Split(tony, tonyMesh, tonyAsset);
            // Both suits are built up front and hidden; Deploy later reveals one of them.
            for (int r = 0; r < 6; ++r)
            {
                nano[r] = BuildRegion("Nanotech" + Regions[r]);
                buster[r] = BuildRegion("Hulkbuster" + Regions[r]);
                nano[r].enabled = buster[r].enabled = false;
            }
            // Side 0 is left and side 1 is right, matching the mirroring in Align. All four parts
            // stay inactive until Align shows them.
            for (int side = 0; side < 2; ++side)
            {
                wings[side] = StarkAssets.Part("FlightWing", unit.Unit.transform);
                wings[side].SetActive(false);
                boots[side] = StarkAssets.Part("Thruster", unit.Unit.transform);
                boots[side].SetActive(false);
            }
            reactorLamp = new GameObject("Stark_Reactor_ActivationFlash");
            reactorLamp.transform.SetParent(unit.Unit.transform, false);
            lamp = reactorLamp.AddComponent<Light>();
            // The light starts dark and disabled; Deploy and SetThorCharge light it.
            lamp.color = new Color(0.45f, 0.88f, 1f); lamp.range = 2f; lamp.intensity = 0f;
            lamp.enabled = false;
            unit.Art.Replace(tony);
            foreach (var r in nano.Concat(buster)) unit.Art.Replace(r);
            // A banner pilot keeps its own form, and the rig commit receives the same choice.
            if (!preserveBanner) unit.Art.Use(WobblerForm.Tony, 1f);
            Rig.Commit(!preserveBanner);
            if (preserveBanner)
            {
                // The banner body keeps its native renderers until the suit covers it.
                tony.enabled = false;
                for (int i = 0; i < underlying.Length; ++i)
                    if (underlying[i]) underlying[i].enabled = underlyingState[i];
            }
        }

        /// <summary>
        /// Adds a "NanoDeployment" blend shape that moves each vertex 98% of the way toward its
        /// triangle's centroid. At weight 100 every triangle shrinks to 2% of its size, and at
        /// weight 0 the shell is whole.
        /// </summary>
        private SkinnedMeshRenderer BuildRegion(string name)
        {
            MeshAsset asset = StarkAssets.Skin(name);
            Mesh mesh = Rig.Mesh(asset, "Stark_" + name); owned.Add(mesh);
            Vector3[] deployment = new Vector3[mesh.vertexCount];
            Vector3[] vertices = mesh.vertices;
            // Example: a vertex at (0,0,0) with its triangle centroid at (1,0,0) gets offset
            // (0.98,0,0). A vertex shared by several triangles keeps the offset from the last
            // triangle processed.
            for (int i = 0; i < asset.Triangles.Length; i += 3)
            {
                int a = asset.Triangles[i], b = asset.Triangles[i + 1], c = asset.Triangles[i + 2];
                Vector3 center = (vertices[a] + vertices[b] + vertices[c]) / 3f;
                deployment[a] = (center - vertices[a]) * 0.98f;
                deployment[b] = (center - vertices[b]) * 0.98f;
                deployment[c] = (center - vertices[c]) * 0.98f;
            }
            mesh.AddBlendShapeFrame("NanoDeployment", 100f, deployment,
                new Vector3[deployment.Length], new Vector3[deployment.Length]);
            var renderer = Rig.Renderer(mesh, name);
            Split(renderer, mesh, asset);
            return renderer;
        }

        /// <summary>
        /// Splits the mesh into 12 submeshes, keyed by the U coordinate of each triangle's first
        /// vertex. Submesh i then draws with materials[i].
        /// </summary>
        private void Split(SkinnedMeshRenderer s, Mesh m, MeshAsset a)
        {
            var groups = new List<int>[12];
            for (int i = 0; i < 12; ++i) groups[i] = new List<int>();
            for (int i = 0; i < a.Triangles.Length; i += 3)
            {
                // Example: u = 0.40 gives floor(4.8) = 4, which is the per-unit reactor material.
                // u = 1.0 gives 12, which is clamped to 11.
                int part = Mathf.Clamp(Mathf.FloorToInt(a.UV[a.Triangles[i]].x * 12f), 0, 11);
                groups[part].AddRange(new[] { a.Triangles[i], a.Triangles[i + 1], a.Triangles[i + 2] });
            }
            m.subMeshCount = 12;
            for (int i = 0; i < 12; ++i) m.SetTriangles(groups[i], i);
            s.sharedMaterials = materials;
        }

        /// <summary>
        /// Stores the motor and hands its torso, head, wrist and foot transforms to the rig. Motor
        /// is assigned before the wrist check runs.
        /// </summary>
        internal void Bind(IronManMotor motor)
        {
            Motor = motor;
            // Equipment pivots are bone-relative wrists; never substitute hands.
            if (!motor.Left || !motor.Right)
                throw new InvalidOperationException("Stark physical wrists missing");
            Rig.Bind(motor.Torso, motor.Head, motor.Left, motor.Right, motor.FootL, motor.FootR);
        }

        /// <summary>
        /// Falls back to the unit position before Build has created the rig.
        /// </summary>
        internal Vector3 Hand(bool left) { return Rig == null ? Owner.Position : Rig.Hand(left); }

        // Repulsor origin is the native upper-chest marker projected onto the
        // segmented Stark shell.
        internal Vector3 Chest
        {
            get
            {
                // Without art or socket 1, the repulsor origin is 0.4 × Size above the unit, for
                // example 0.4 units at size 1.
                if (Owner == null || !Owner.Art || !Owner.Art.Socket(1))
                    return Owner.Position + Vector3.up * 0.4f * Size;
                return Owner.Art.SurfacePoint(1, new Vector3(0f, 0.035f, 0.215f));
            }
        }
        /// <summary>
        /// t is elapsed deploy time in seconds; the full deploy takes 1.8 s for Nanotech and 2.4 s
        /// for Hulkbuster. Example: nano at t = 0.9 sets the form blend to 0.5.
        /// </summary>
        internal void Deploy(float t, bool big)
        {
            Owner.Art.Use(big ? WobblerForm.Hulkbuster : WobblerForm.IronMan,
                Mathf.Clamp01(t / (big ? 2.4f : 1.8f)));
            var regions = big ? buster : nano;
            for (int r = 0; r < 6; ++r)
            {
                // A region stays hidden while its reveal is at or below 0.01. Its blend weight is
                // 100 × (1 − reveal), so a newly shown region starts collapsed to its triangle
                // centres.
                float reveal = IronManRules.Reveal(r, t, big);
                regions[r].enabled = reveal > .01f;
                regions[r].SetBlendShapeWeight(0, 100f * (1f - reveal));
            }
            // Hulkbuster width follows the Shoulders region's reveal.
            if (big) busterWidth = IronManRules.Reveal(1, t, true);
            // A sine pulse between t = 0.13 and 0.58 that peaks at 3 at t = 0.355.
            float flash = t > .13f && t < .58f ? Mathf.Sin(Mathf.Clamp01((t - .13f) / .45f) * Mathf.PI) * 3f : 0f;
            if (lamp)
            {
                lamp.enabled = flash > .05f; lamp.intensity = flash;
                // Sets the lamp to expire when the pulse window ends, so Align turns it off even
                // if Deploy stops being called.
                lampEnd = Time.time + Mathf.Max(0f, .58f - t);
                reactorLamp.transform.position = Chest;
            }
            if (reactorGlow && reactorGlow.HasProperty("_EmissionColor"))
                reactorGlow.SetColor("_EmissionColor", new Color(.52f, .9f, .99f) * (1.3f + flash));
            // On completion the unarmoured body is hidden and coverComplete stops LateUpdate from
            // restoring the banner renderers. For the Hulkbuster, busterReady also hides the wings
            // in Align, and the nano shells are switched off.
            if (t >= (big ? 2.4f : 1.8f))
            {
                tony.enabled = false; coverComplete = true; Rig.HideNative = true;
                if (big)
                {
                    busterReady = true; busterWidth = 1f;
                    foreach (var r in nano) r.enabled = false;
                }
            }
        }

        /// <summary>
        /// Destroys current gear at once and records the new gear names and time. Align runs
        /// immediately so the new gear is placed this frame, starting near minimum scale.
        /// </summary>
        internal void Shift(string right, string left = null, bool missiles = false)
        {
            ClearWeapons(false);
            gearName = right; leftName = left; gearAt = Time.time; clearAt = 0;
            if (right != null) rightGear = StarkAssets.Part(right, Owner.Art.Grip(false));
            if (left != null) leftGear = StarkAssets.Part(left, Owner.Art.Grip(true));
            if (missiles) rack = StarkAssets.Part("MissileRack", Owner.Art.Socket(1));
            Align();
        }

        internal void ClearWeapons(bool retract = false)
        {
            // A retracting clear only sets a deadline 0.18 s ahead, and repeat calls do not push
            // it back. Align shrinks the gear and then clears it with retract false.
            if (retract && (rightGear || leftGear || rack))
            {
                if (clearAt <= 0f) clearAt = Time.time + .18f;
                return;
            }
            foreach (GameObject g in new[] { rightGear, leftGear, rack })
                if (g) { g.SetActive(false); Destroy(g); }
            rightGear = leftGear = rack = null; gearName = leftName = null; clearAt = 0;
        }

        internal GameObject ShieldObject { get { return leftName == "NanoShield" ? leftGear : null; } }

        /// <summary>
        /// The tip lies along the gear's local z, at a length chosen by gear name; other names use
        /// 0.56. Without gear, the hand position is returned.
        /// </summary>
        internal Vector3 WeaponTip(bool left = false)
        {
            GameObject g = left ? leftGear : rightGear;
            string name = left ? leftName : gearName;
            if (!g) return Hand(left);
            return g.transform.TransformPoint(new Vector3(0, 0,
                name == "NanoHammer" ? .59f : name == "EnergyBlade" ? 1f :
                name == "Blade" ? .93f : .56f));
        }

        internal void Flight(bool value) { flying = value; }

        /// <summary>
        /// Example: amount 0.5 sets the emission multiplier to 1.3 + 2.5 = 3.8 and the lamp
        /// intensity to 1.75. The lamp goes out 0.25 s after the last call.
        /// </summary>
        internal void SetThorCharge(float amount)
        {
            amount = Mathf.Clamp01(amount);
            if (Owner.Art) Owner.Art.Eyes(false, amount);
            if (reactorGlow && reactorGlow.HasProperty("_EmissionColor"))
                reactorGlow.SetColor("_EmissionColor", new Color(.52f, .9f, .99f) * (1.3f + amount * 5f));
            if (lamp)
            {
                lamp.enabled = amount > .02f; lamp.intensity = amount * 3.5f;
                lampEnd = Time.time + .25f;
                reactorLamp.transform.position = Chest;
            }
        }

        internal void Align()
        {
            if (disposed || Owner == null) return;
            // Aim is used when it is non-zero, otherwise the unit's forward, otherwise world
            // forward.
            Vector3 direction = Aim.sqrMagnitude > .001f ? Aim.normalized : Owner.Forward;
            if (direction.sqrMagnitude < .001f) direction = Vector3.forward;
            if (lamp && lamp.enabled)
            {
                // Outside battle, or once lampEnd passes, the lamp goes dark and the emission
                // returns to its base multiplier of 1.3.
                if (!World.InBattle || Time.time >= lampEnd)
                {
                    lamp.enabled = false;
                    lamp.intensity = 0f;
                    if (reactorGlow && reactorGlow.HasProperty("_EmissionColor"))
                        reactorGlow.SetColor("_EmissionColor", new Color(.52f, .9f, .99f) * 1.3f);
                }
            }
            // Grows gear over 0.22 s after Shift. During a retraction the value falls linearly
            // instead; for example, 0.09 s before clearAt it is 0.5.
            float reveal = IronManRules.Smooth(Time.time - gearAt, 0f, .22f);
            if (clearAt > 0) reveal = IronManRules.Clamp((clearAt - Time.time) / .18f, 0f, 1f);
            // Once the deadline passes the gear is destroyed, and the placement below then skips
            // the null slots.
            if (clearAt > 0 && Time.time >= clearAt) ClearWeapons(false);
            for (int side = 0; side < 2; ++side)
            {
                GameObject g = side == 0 ? leftGear : rightGear;
                // Scale is floored at 0.035 × Size, so gear never reaches zero scale.
                if (g) grips[side].Held(g.transform, Owner, side == 0,
                    Quaternion.LookRotation(direction, Vector3.up), Size * Mathf.Max(.035f, reveal), Vector3.zero,
                    NativeEquipmentPose.Aiming(Owner));
            }
            if (rack)
            {
                rack.transform.position = Owner.Art.SurfacePoint(1, new Vector3(-.27f, .24f, -.12f));
                rack.transform.rotation = Owner.Art.Socket(1).rotation;
                HawkeyeAssets.WorldScale(rack.transform, Size * Mathf.Max(.035f, reveal));
            }
            // The wings open at 4 units per second, reaching full in 0.25 s of flight, and close
            // at the same rate.
            wingAmount = Mathf.MoveTowards(wingAmount, flying ? 1f : 0f, Time.deltaTime * 4f);
            Vector3 flat = UnitRef.Flat(direction).normalized;
            if (flat.sqrMagnitude < .01f) flat = Owner.Forward;
            Vector3.Cross(Vector3.up, flat);
            for (int side = 0; side < 2; ++side)
            {
                float sign = side == 0 ? -1f : 1f;
                GameObject w = wings[side];
                if (w)
                {
                    // The wing is reparented to socket 1 while keeping its world pose, so the
                    // position set below is the one that applies.
                    if (w.transform.parent != Owner.Art.Socket(1)) w.transform.SetParent(Owner.Art.Socket(1), true);
                    w.SetActive(wingAmount > .015f && !busterReady);
                    w.transform.position = Owner.Art.SurfacePoint(1, new Vector3(sign * .16f, .2f, -.22f));
                    w.transform.rotation = Owner.Art.Socket(1).rotation *
                        Quaternion.Euler(0f, sign * 8f, sign * 5f);
                    HawkeyeAssets.WorldScale(w.transform, Size * Mathf.Max(.02f, wingAmount));
                    // WorldScale sets a positive scale, so the left wing is mirrored afterwards by
                    // negating x.
                    if (side == 0)
                        w.transform.localScale = new Vector3(-Mathf.Abs(w.transform.localScale.x),
                            w.transform.localScale.y, w.transform.localScale.z);
                }
                GameObject b = boots[side];
                NativeHeroRig rig = NativeHeroRig.For(Owner);
                NativeLimbAnchor ankle = side == 0 ? rig.AnkleL : rig.AnkleR;
                if (b && ankle != null)
                {
                    // The thruster is parented to the pilot's native ankle marker
                    // and placed at its sole.
                    if (b.transform.parent != ankle.Marker) b.transform.SetParent(ankle.Marker, true);
                    b.SetActive(flying);
                    b.transform.position = ankle.Sole;
                    // The thruster's forward points along the ankle's up axis.
                    b.transform.rotation = Quaternion.LookRotation(ankle.Up, ankle.Frame * Vector3.forward);
                    HawkeyeAssets.WorldScale(b.transform, Size);
                }
            }
        }

        /// <summary>
        /// The rig step needs both Build and Bind to have run; busterWidth adds up to 0.10 and
        /// 0.045 to the step's last two arguments.
        /// </summary>
        private void LateUpdate()
        {
            if (disposed || Motor == null || Rig == null) return;
            Rig.Step(Size, Motor.Growth, .10f * busterWidth, .045f * busterWidth);
            Align();
            // For a banner pilot, the captured renderer states are reapplied every frame until a
            // deploy completes.
            if (preserveBanner && !coverComplete)
                for (int i = 0; i < underlying.Length; ++i)
                    if (underlying[i]) underlying[i].enabled = underlyingState[i];
        }

        /// <summary>
        /// Returns the art to the banner or Tony form, shows native parts again, hides every suit
        /// renderer including the unarmoured body, and restores the renderer states captured in
        /// Build.
        /// </summary>
        internal void RestoreUnderlying()
        {
            if (Owner != null && Owner.Art) Owner.Art.Use(preserveBanner ? WobblerForm.Banner : WobblerForm.Tony, 1f);
            if (Rig != null) Rig.HideNative = false;
            foreach (var r in nano.Concat(buster)) if (r) r.enabled = false;
            if (tony) tony.enabled = false;
            if (underlying != null)
                for (int i = 0; i < underlying.Length; ++i)
                    if (underlying[i]) underlying[i].enabled = underlyingState[i];
        }

        private void OnDestroy()
        {
            // Setting disposed first makes any later Align return early. ClearWeapons with its
            // default destroys gear immediately instead of scheduling a retraction.
            disposed = true; ClearWeapons();
            if (reactorGlow) Destroy(reactorGlow);
            if (reactorLamp) Destroy(reactorLamp);
            foreach (var g in wings.Concat(boots)) if (g) Destroy(g);
            foreach (var m in owned) if (m) Destroy(m);
            // The rig is disposed last, after the meshes it produced have been destroyed.
            if (Rig != null) Rig.Dispose();
        }
    }
}
