/*
 * Drives a Thor-style hero: ThorClock picks and times combat actions, ThorWeaponClock tracks one
 * weapon through throw, flight, transfer, lease and return, ThorAssets loads shared meshes and
 * palette materials, and ThorVisual builds and animates the skinned body, cape and arms.
 * ThorClock's Select proposes an action, Begin commits it and starts its cooldown, and Finish ends
 * it. ThorVisual.Build must run before Bind, because Bind reads the Suit skin and cape that Build
 * creates. The static caches in ThorAssets are shared by every unit until Release destroys them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using Unit = MarvelPrototype.UnitRef;

namespace MarvelPrototype {
  /// <summary>
  /// Holds one hero's action state. It gates new actions on three things: no action running, the
  /// Next time having passed, and each action's own cooldown.
  /// </summary>
  internal sealed class ThorClock {
    internal ThorState State;
    internal ThorAction? Action;
    /// <summary>
    /// Start and End bound the current action. Next is the earliest time another action may begin.
    /// GodUntil ends the empowered window and GodReady is when it can be charged again.
    /// </summary>
    internal float Start, End, Next, GodUntil, GodReady;
    private int turn;
    private readonly Dictionary<ThorAction, float> ready = new Dictionary<ThorAction, float>();
    internal bool Free { get { return State != ThorState.Dead && !Action.HasValue && State != ThorState.CharacterInteraction; } }
    internal bool God(float now) { return now < GodUntil && State != ThorState.Dead; }
    /// <summary>
    /// An action with no recorded cooldown counts as ready.
    /// </summary>
    internal bool Ready(ThorAction a, float now) { float t; return !ready.TryGetValue(a, out t) || now >= t; }
    internal bool Begin(ThorAction a, float now, bool god = false) {
      if (!ThorRules.Finite(now) || !Free || now < Next || !Ready(a, now)) return false;
      // While empowered, cooldowns shrink to 78% except for GodOfThunder and StormbreakerHeavy.
      // For example, a 10 s cooldown begun during god mode becomes 7.8 s.
      Action = a; Start = now; End = now + ThorRules.Duration(a); ready[a] = now + ThorRules.Cooldown(a) * (god && a != ThorAction.GodOfThunder && a != ThorAction.StormbreakerHeavy ? .78f : 1f);
      // Heavy, flying, god and throw actions get their own states. Any action at or after AxeSweep
      // in the enum order, and everything else left over, falls to MeleeCombat.
      State = a == ThorAction.StormbreakerHeavy ? ThorState.HeavyAttack : a == ThorAction.FlyingHammerStrike ? ThorState.FlyingAttack : a == ThorAction.GodOfThunder ? ThorState.GodOfThunder : a >= ThorAction.AxeSweep ? ThorState.MeleeCombat : (a == ThorAction.MjolnirThrow || a == ThorAction.StormbreakerThrow ? ThorState.WeaponThrow : ThorState.MeleeCombat);
      return true;
    }
    /// <summary>
    /// Enforces at least a 0.09 s gap before the next action, so Select and Begin refuse to chain
    /// instantly. A dead unit keeps its Dead state.
    /// </summary>
    internal void Finish(float now) { Action = null; Next = Math.Max(Next, now + .09f); if (State != ThorState.Dead) State = ThorState.Chase; }
    /// <summary>
    /// Opens an 8 s empowered window and a 30 s recharge, both measured from the charge time. It
    /// refuses while dead, while already empowered or before GodReady.
    /// </summary>
    internal bool ChargeGod(float now) { if (!ThorRules.Finite(now) || State == ThorState.Dead || now < GodReady || God(now)) return false; GodUntil = now + 8f; GodReady = now + 30f; return true; }
    internal void Die() { State = ThorState.Dead; Action = null; GodUntil = 0; }
    /// <summary>
    /// Returns the highest-priority ready action for the situation, or null. Checks run in a fixed
    /// order: god mode, heavy throw, area and chain lightning, then melee under 3.1 units, then
    /// ranged options between 4 and 36 units. The shared turn counter only advances when the
    /// conditions before it in the same expression hold, because &amp;&amp; short-circuits. This
    /// makes DoubleCombo, Uppercut, Kick and FlyingHammerStrike fire on some passes and not others.
    /// </summary>
    internal ThorAction? Select(ThorSituation s, float now) {
      if (!Free || !ThorRules.Finite(s.Distance) || s.Distance < 0 || now < Next) return null;
      if (s.Strong && !God(now) && now >= GodReady && Ready(ThorAction.GodOfThunder, now)) return ThorAction.GodOfThunder;
      if (s.Strong && s.Axe && s.Distance > 1.3f && s.Distance < 36f && s.Clear && Ready(ThorAction.StormbreakerHeavy, now)) return ThorAction.StormbreakerHeavy;
      if (s.Surrounded && s.Grounded && (s.Hammer || s.Axe) && Ready(ThorAction.LightningAoE, now)) return ThorAction.LightningAoE;
      if (s.Crowd >= 3 && s.Clear && s.Distance < 32f && Ready(ThorAction.ChainLightning, now)) return ThorAction.ChainLightning;
      if (s.Distance < 3.1f) {
        if (s.Hammer && s.Axe && Ready(ThorAction.DoubleCombo, now) && ++turn % 3 == 0) return ThorAction.DoubleCombo;
        if (s.Axe && s.Crowd >= 2 && Ready(ThorAction.AxeSweep, now)) return ThorAction.AxeSweep;
        if (s.Hammer && Ready(ThorAction.Uppercut, now) && ++turn % 4 == 0) return ThorAction.Uppercut;
        if (s.Axe && s.Strong && Ready(ThorAction.StormbreakerStrike, now)) return ThorAction.StormbreakerStrike;
        if (s.Hammer && Ready(ThorAction.MjolnirStrike, now)) return ThorAction.MjolnirStrike;
        if (s.Axe && Ready(ThorAction.StormbreakerStrike, now)) return ThorAction.StormbreakerStrike;
        if (Ready(ThorAction.Kick, now) && ++turn % 3 == 0) return ThorAction.Kick;
        if (Ready(ThorAction.Punch, now)) return ThorAction.Punch;
      }
      // With the gap from 3.1 to 4 units, a target in that band only gets the flying strike if the
      // distance is over 6. Otherwise it gets nothing.
      if (s.Distance > 6f && s.Distance < 29f && s.Grounded && s.Hammer && s.Clear && Ready(ThorAction.FlyingHammerStrike, now) && ++turn % 3 == 0) return ThorAction.FlyingHammerStrike;
      if (s.Distance > 4f && s.Distance < 36f && s.Clear) {
        if (s.Hammer && Ready(ThorAction.MjolnirThrow, now)) return ThorAction.MjolnirThrow;
        if (s.Axe && Ready(ThorAction.StormbreakerThrow, now)) return ThorAction.StormbreakerThrow;
        if (Ready(ThorAction.LightningStrike, now)) return ThorAction.LightningStrike;
      }
      return null;
    }
  }

  /// <summary>
  /// Tracks one weapon's holder and flight phase. Owner ids of 0 mean no unit: both receiver 0 and
  /// Pending 0 are treated as empty.
  /// </summary>
  internal sealed class ThorWeaponClock {
    internal readonly int Original; internal int Owner, Pending; internal ThorWeaponState State; internal float At, Deadline, LeaseEnd;
    internal bool Borrowed { get { return Owner != Original; } }
    internal bool Held { get { return State == ThorWeaponState.HELD || State == ThorWeaponState.TEMPORARILY_TRANSFERRED; } }
    internal ThorWeaponClock(int owner) { Original = Owner = owner; }
    /// <summary>
    /// The 1.25 s Deadline is how long flight may last before Tick forces a return.
    /// </summary>
    internal bool Throw(float now) { if (!ThorRules.Finite(now) || !Held) return false; State = ThorWeaponState.THROWN; At = now; Deadline = now + 1.25f; return true; }
    /// <summary>
    /// Only the original owner may lend the weapon, and only when no other transfer is pending. The
    /// receiver is stored in Pending until Catch completes the hand-off.
    /// </summary>
    internal bool Transfer(int receiver, float now) { if (receiver == Original || receiver == 0 || Owner != Original || Pending != 0 || !Held || !ThorRules.Finite(now)) return false; Pending = receiver; State = ThorWeaponState.THROWN; At = now; Deadline = now + 1.7f; return true; }
    /// <summary>
    /// A pending receiver takes ownership with a 13 s lease. Otherwise only the current owner may
    /// catch, and only while the weapon is RETURNING. A borrowed weapon is marked
    /// TEMPORARILY_TRANSFERRED rather than HELD.
    /// </summary>
    internal bool Catch(int receiver, float now) { if (receiver == 0 || !ThorRules.Finite(now) || (State != ThorWeaponState.RETURNING && Pending != receiver)) return false; if (Pending == receiver) { Owner = receiver; Pending = 0; LeaseEnd = now + 13; } else if (receiver != Owner) return false; State = Borrowed ? ThorWeaponState.TEMPORARILY_TRANSFERRED : ThorWeaponState.HELD; At = now; return true; }
    internal void Impact(float now) { if (!Held) { State = ThorWeaponState.IMPACT; At = now; Deadline = now + .1f; } }
    /// <summary>
    /// With original set, ownership and lease reset to the first owner. Any pending transfer is
    /// cancelled either way.
    /// </summary>
    internal void Return(float now, bool original = false) { if (original) { Owner = Original; LeaseEnd = 0f; } Pending = 0; State = ThorWeaponState.RETURNING; At = now; Deadline = now + 6f; }
    internal void Drop(float now) { State = ThorWeaponState.ON_GROUND; Pending = 0; At = now; Deadline = now + 1.1f; }
    /// <summary>
    /// Returns true when it started a return. It checks lease expiry first, so a borrowed weapon
    /// goes home even mid-flight. THROWN turns into FLYING after 0.04 s.
    /// </summary>
    internal bool Tick(float now) {
      if (!ThorRules.Finite(now)) return false;
      if (Borrowed && now >= LeaseEnd) { Return(now, true); return true; }
      if (State == ThorWeaponState.THROWN && now - At > .04f) State = ThorWeaponState.FLYING;
      // When a pending transfer times out uncaught, Return is passed true, which restores the
      // original owner.
      if ((State == ThorWeaponState.FLYING || State == ThorWeaponState.IMPACT || State == ThorWeaponState.ON_GROUND) && now >= Deadline) { Return(now, Pending != 0); return true; }
      return false;
    }
  }

  /// <summary>
  /// Lazily built assets shared by all units. Ensure fills them once, keyed on SkinMaterials being
  /// non-null, and Release destroys them so a later Ensure rebuilds from scratch.
  /// </summary>
  internal static class ThorAssets {
    internal static readonly Dictionary<string, Mesh> Weapons = new Dictionary<string, Mesh>();
    internal static Material[] SkinMaterials, WeaponMaterials; internal static Material Arc;
    private static readonly Dictionary<string, MeshAsset> bodies = new Dictionary<string, MeshAsset>();
    /// <summary>
    /// Reads each body mesh file once and caches it by name.
    /// </summary>
    internal static MeshAsset Skin(string name) { MeshAsset a; if (!bodies.TryGetValue(name, out a)) { a = MeshAsset.Read(name + ".bin"); bodies.Add(name, a); } return a; }
    private static readonly Color[] colors = {
      new Color(31, 37, 46, 255) / 255f, new Color(154, 168, 178, 255) / 255f, new Color(202, 151, 66, 255) / 255f, new Color(158, 24, 37, 255) / 255f,
      new Color(220, 179, 143, 255) / 255f, new Color(162, 117, 58, 255) / 255f, new Color(240, 239, 224, 255) / 255f, new Color(157, 228, 255, 255) / 255f,
      new Color(95, 53, 32, 255) / 255f, new Color(74, 87, 97, 255) / 255f, new Color(88, 18, 30, 255) / 255f, new Color(207, 221, 228, 255) / 255f };
    /// <summary>
    /// Creates twelve skin materials on the texture atlas and twelve untextured weapon materials
    /// tinted from the palette. It then parses the equipment file into weapon meshes.
    /// </summary>
    internal static void Ensure() {
      if (SkinMaterials != null) return;
      var shader = Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse");
      if (!shader) throw new InvalidOperationException("Thor material shader missing");
      SkinMaterials = new Material[12]; WeaponMaterials = new Material[12];
      var texture = Assets.Texture("ThorAtlas.png");
      for (var i = 0; i < 12; i++) {
        var m = new Material(shader) { name = "Thor_SkinPalette_" + i, color = Color.white, mainTexture = texture };
        // Only shaders that expose these properties get the per-slot metallic and gloss values, so
        // the fallback shader still works.
        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", i == 1 || i == 2 || i == 9 || i == 11 ? .35f : 0f);
        if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", i == 1 || i == 11 ? .25f : .035f);
        SkinMaterials[i] = m;
        WeaponMaterials[i] = new Material(m) { name = "Thor_WeaponPalette_" + i, mainTexture = null, color = colors[i] };
        WobblerCostumes.Soften(WeaponMaterials[i]);
      }
      Arc = new Material(Shader.Find("Sprites/Default") ?? shader) { name = "Thor_Lightning", color = new Color(.64f, .9f, 1f, .95f) };
      // File layout: a four-character header, a weapon count that must be 2, then for each weapon
      // a name length of 1–32 and its UTF-8 name, vertex and face counts, xyz floats, and faces of
      // three vertex indices plus a material slot from 0 to 11.
      using (var r = new BinaryReader(new MemoryStream(Assets.Bytes("ThorEquipment.bin")))) {
        if (new string(r.ReadChars(4)) != "CAP1") throw new InvalidDataException("Thor equipment header");
        var count = r.ReadInt32(); if (count != 2) throw new InvalidDataException("Thor requires exactly two unique weapons");
        for (var n = 0; n < count; n++) {
          var nl = r.ReadInt32(); if (nl < 1 || nl > 32) throw new InvalidDataException("Thor equipment name");
          var name = Encoding.UTF8.GetString(r.ReadBytes(nl)); var vc = r.ReadInt32(); var fc = r.ReadInt32();
          if (vc < 3 || vc > 60000 || fc < 1 || fc > 20000) throw new InvalidDataException("Thor mesh bounds");
          var vertices = new Vector3[vc]; for (var i = 0; i < vc; i++) vertices[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
          var tris = new List<int>[12]; for (var i = 0; i < 12; i++) tris[i] = new List<int>();
          // Faces are grouped by material slot so each slot becomes one of the twelve submeshes,
          // matching the twelve weapon materials.
          for (var f = 0; f < fc; f++) { var a = r.ReadInt32(); var b = r.ReadInt32(); var c = r.ReadInt32(); var mat = r.ReadInt32(); if (a < 0 || b < 0 || c < 0 || a >= vc || b >= vc || c >= vc || mat < 0 || mat >= 12) throw new InvalidDataException("Thor face index"); tris[mat].AddRange(new[] { a, b, c }); }
          var mesh = new Mesh { name = "Thor_" + name, vertices = vertices, subMeshCount = 12 };
          for (var i = 0; i < 12; i++) mesh.SetTriangles(tris[i], i);
          // Dictionary.Add throws if two weapons share a name.
          mesh.RecalculateNormals(); mesh.RecalculateBounds(); Weapons.Add(name, mesh);
        }
      }
    }
    /// <summary>
    /// Every weapon instance shares the cached mesh and material array. Indexing throws if the name
    /// was not loaded.
    /// </summary>
    internal static GameObject Weapon(string name) { Ensure(); var go = new GameObject("Marvel_Thor_" + name); go.AddComponent<MeshFilter>().sharedMesh = Weapons[name]; go.AddComponent<MeshRenderer>().sharedMaterials = WeaponMaterials; return go; }
    internal static void Release() {
      foreach (var m in Weapons.Values) if (m) UnityEngine.Object.Destroy(m);
      Weapons.Clear(); bodies.Clear();
      foreach (var array in new[] { SkinMaterials, WeaponMaterials })
        if (array != null) foreach (var m in array) if (m) UnityEngine.Object.Destroy(m);
      WeaponMaterials = SkinMaterials = null;
      if (Arc) UnityEngine.Object.Destroy(Arc); Arc = null;
    }
  }

  /// <summary>
  /// The execution order places this LateUpdate after scripts with a lower order value, so arm
  /// placement sees their final hand poses.
  /// </summary>
  [DefaultExecutionOrder(65)]
  public sealed class ThorVisual : MonoBehaviour {
    internal Unit Owner; internal SpiderSuit Suit; internal IronManMotor Motor;
    private readonly Transform[] wrists = new Transform[2], elbows = new Transform[2], shoulders = new Transform[2];
    private readonly Vector3[] offset = new Vector3[2], upper = new Vector3[2], lower = new Vector3[2];
    private readonly Quaternion[] wristRotation = new Quaternion[2], upperRotation = new Quaternion[2], lowerRotation = new Quaternion[2];
    private SkinnedMeshRenderer cape; private Mesh capeMesh; private Material eye; private Material[] materials; private float power;
    private readonly List<GameObject> helpers = new List<GameObject>();
    internal void Build(Unit unit) {
      // Clones the material array per unit and swaps slot 7 for a private copy. This lets Charge
      // change one unit's eye emission without touching the shared material.
      Owner = unit; ThorAssets.Ensure(); materials = (Material[])ThorAssets.SkinMaterials.Clone(); eye = new Material(materials[7]) { name = "Thor_PerUnit_ChargedEyes" }; materials[7] = eye;
      Suit = gameObject.AddComponent<SpiderSuit>(); Suit.BuildVariant(unit, ThorAssets.Skin("ThorMesh"), materials[0], "Thor");
      Split(Suit.Skin, Suit.Skin.sharedMesh, ThorAssets.Skin("ThorMesh"));
      var cloth = ThorAssets.Skin("ThorCape"); capeMesh = Suit.FitArmor(cloth); capeMesh.name = "Thor_Faceted_Cape";
      var windForce = new Vector3[capeMesh.vertexCount]; var sourceForce = capeMesh.vertices;
      // Wind strength w falls off with height: y = 1.7 gives 0, y = 1.0 gives 0.5, and y = 0.3 or
      // lower gives 1. The displacement is a sideways sine of up to 0.1·w plus 0.12·w backward.
      // This relies on the fitted cape keeping the source vertex order.
      for (var i = 0; i < sourceForce.Length; i++) { var w = Mathf.Clamp01((1.7f - cloth.Vertices[i].y) / 1.4f); windForce[i] = new Vector3(Mathf.Sin(cloth.Vertices[i].y * 4f + cloth.Vertices[i].x * 8f) * .1f * w, 0, -.12f * w); }
      capeMesh.AddBlendShapeFrame("CapeWind", 100f, windForce, new Vector3[sourceForce.Length], new Vector3[sourceForce.Length]);
      var capeObject = new GameObject("Marvel_Thor_SkinnedCape"); capeObject.transform.SetParent(Suit.Skin.transform, false);
      cape = capeObject.AddComponent<SkinnedMeshRenderer>(); cape.bones = Suit.Skin.bones; cape.rootBone = Suit.Skin.rootBone; cape.sharedMesh = capeMesh; cape.updateWhenOffscreen = true; cape.quality = SkinQuality.Bone2; Split(cape, capeMesh, cloth);
    }
    /// <summary>
    /// Sorts triangles into twelve submeshes by the U coordinate of each triangle's first vertex.
    /// For example, u = 0.5 goes to slot 6, and u = 1.0 is clamped to slot 11.
    /// </summary>
    private void Split(SkinnedMeshRenderer s, Mesh m, MeshAsset a) {
      var tris = new List<int>[12]; for (var i = 0; i < 12; i++) tris[i] = new List<int>();
      for (var i = 0; i < a.Triangles.Length; i += 3) { var idx = Mathf.Clamp(Mathf.FloorToInt(a.UV[a.Triangles[i]].x * 12f), 0, 11); tris[idx].AddRange(new[] { a.Triangles[i], a.Triangles[i + 1], a.Triangles[i + 2] }); }
      m.subMeshCount = 12; for (var i = 0; i < 12; i++) m.SetTriangles(tris[i], i); s.sharedMaterials = materials;
    }
    /// <summary>
    /// Bones 3 and 6 are taken as the left and right shoulders, each followed by its elbow and
    /// wrist. Rest directions and rotations are recorded before the elbow and wrist are swapped for
    /// free helper transforms that LateUpdate drives.
    /// </summary>
    internal void Bind(IronManMotor motor) {
      Motor = motor; var bones = Suit.Skin.bones;
      for (var h = 0; h < 2; h++) {
        var index = h == 0 ? 3 : 6; var hand = h == 0 ? motor.Left : motor.Right; if (!hand) throw new InvalidOperationException("Thor physical hand missing");
        shoulders[h] = bones[index]; var e = bones[index + 1]; var w = bones[index + 2];
        offset[h] = Quaternion.Inverse(hand.rotation) * (w.position - hand.position);
        wristRotation[h] = Quaternion.Inverse(hand.rotation) * w.rotation;
        upper[h] = e.position - bones[index].position; lower[h] = w.position - e.position;
        upperRotation[h] = bones[index].rotation; lowerRotation[h] = e.rotation;
        wrists[h] = Helper(w, "Wrist" + h); elbows[h] = Helper(e, "Elbow" + h); bones[index + 1] = elbows[h]; bones[index + 2] = wrists[h];
      }
      // The modified array is assigned back because the bones property hands out a copy. The cape
      // gets the same helpers so it follows the driven arms.
      Suit.Skin.bones = bones; cape.bones = bones; Owner.Art.Replace(cape);
    }
    /// <summary>
    /// Parents the helper to the unit and divides by the parent's world scale, so its world scale
    /// matches the original bone.
    /// </summary>
    private Transform Helper(Transform original, string name) { var o = new GameObject("Thor_Physical" + name); o.transform.SetParent(Owner.Unit.transform, false); o.transform.position = original.position; o.transform.rotation = original.rotation; var parent = o.transform.parent.lossyScale; var scale = original.lossyScale; o.transform.localScale = new Vector3(scale.x / parent.x, scale.y / parent.y, scale.z / parent.z); helpers.Add(o); return o.transform; }
    /// <summary>
    /// Prefers the art rig's wrist point and falls back to the native rig's hand point when there
    /// is no art.
    /// </summary>
    internal Vector3 Hand(bool left) { return Owner.Art ? Owner.Art.Wrist(left) : NativeHeroRig.For(Owner).Point(left ? NativeHeroRig.For(Owner).Left : NativeHeroRig.For(Owner).Right); }
    /// <summary>
    /// Clamps power to 0..1 and scales the eye emission by power × 3.5. For example, 0.5 gives 1.75
    /// times the base glow.
    /// </summary>
    internal void Charge(float amount) { power = Mathf.Clamp01(amount); if (Owner.Art) Owner.Art.Eyes(false, power); if (eye && eye.HasProperty("_EmissionColor")) { eye.EnableKeyword("_EMISSION"); eye.SetColor("_EmissionColor", new Color(.6f, .88f, 1f) * power * 3.5f); } }
    private void LateUpdate() {
      if (Motor == null || !Suit) return;
      for (var i = 0; i < 2; i++) {
        var hand = i == 0 ? Motor.Left : Motor.Right;
        if (!hand || !wrists[i]) continue;
        // Snaps the wrist to the hand point and combines the physical hand's rotation with the
        // wrist offset recorded in Bind.
        wrists[i].position = Hand(i == 0); wrists[i].rotation = hand.rotation * wristRotation[i];
        // Places the elbow at the shoulder–wrist midpoint, pushed 0.055 × Scale forward so the arm
        // bends outward instead of collapsing straight.
        elbows[i].position = Vector3.Lerp(shoulders[i].position, wrists[i].position, .5f) + Owner.Forward * .055f * Owner.Scale;
        var payload = wrists[i].position - elbows[i].position; var arm = elbows[i].position - shoulders[i].position;
        // Each bone rotates from its rest direction to the new segment. Near-zero segments are
        // skipped because their direction is undefined.
        if (payload.sqrMagnitude > .0001f) elbows[i].rotation = Quaternion.FromToRotation(lower[i], payload) * lowerRotation[i];
        if (arm.sqrMagnitude > .0001f) shoulders[i].rotation = Quaternion.FromToRotation(upper[i], arm) * upperRotation[i];
      }
      // Wind weight is 0.28 plus speed × 0.035 plus a ±0.12 sway, clamped and scaled to 0–100. At
      // speed 10 it swings around 63.
      if (cape) cape.SetBlendShapeWeight(0, Mathf.Clamp01(.28f + (Owner.Main ? Owner.Main.velocity.magnitude * .035f : 0f) + Mathf.Sin(Time.time * 4f) * .12f) * 100f);
      // Outside battle any leftover charge glow is cleared.
      if (power > 0 && !World.InBattle) Charge(0f);
    }
    /// <summary>
    /// Destroys only the per-unit objects: eye material, cape, cape mesh, helpers and the suit.
    /// Shared ThorAssets materials and meshes wait for Release.
    /// </summary>
    private void OnDestroy() { if (eye) UnityEngine.Object.Destroy(eye); if (cape) UnityEngine.Object.Destroy(cape.gameObject); if (capeMesh) UnityEngine.Object.Destroy(capeMesh); foreach (var h in helpers) if (h) UnityEngine.Object.Destroy(h); if (Suit) UnityEngine.Object.Destroy(Suit); }
  }
}
