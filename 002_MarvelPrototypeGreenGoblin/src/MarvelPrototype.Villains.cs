/*
 * Spawns and runs Mysterio's battle effects. MysterioFx makes short-lived flashes, tracer lines
 * and curved trails; each carries a MysterioFade that fades it, destroys it, and lowers a shared
 * count of live effects. MysterioSmoke, MysterioTrap and MysterioGiant each keep a static Live
 * list: they join it on creation, leave it in OnDestroy, and ClearAll destroys every entry. Smoke
 * and traps pass enemies to MysterioSlow, which adds rigidbody drag, may nudge the unit at random,
 * and restores the drag when removed. Every component here destroys itself once
 * GoblinWorld.InBattle is false, and units for which MysterioDecoy.IsDecoy is true are skipped by
 * smoke slowing and by trap triggering and damage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace MarvelPrototype.GreenGoblin {
  // ---------------------------------------------------------------------
  // Mysterio's special effects: flashes and trails, the curtain smoke, his
  // traps, the slow, his holograph — a towering ghost of him over the battle.
  // ---------------------------------------------------------------------

  /// <summary>
  /// A short-lived mystery flash: a projected light and a shimmering sphere,
  /// or a thin tracer line that fades out on its own.
  /// </summary>
  internal static class MysterioFx {
    /// <summary>
    /// Effects alive across all three spawners: each spawn adds one and each fade's Done callback
    /// takes one away. New effects are refused while it exceeds 60, so at most 61 exist at once.
    /// </summary>
    static int live;

    /// <summary>A fading flash sphere with a light (illusions, shocks).</summary>
    internal static void Flash(Vector3 at, Color c, float size) {
      if (live > 60 || !GoblinRules.Finite(at)) return;
      var t = ScorpionFx.Ball("Mysterio_Flash", c, size);
      t.position = at;
      var f = t.gameObject.AddComponent<MysterioFade>();
      // Lasts 0.28 s and grows from size to 1.8 × size, e.g. a 0.5 flash swells to 0.9.
      f.Begin(0.28f, size, size * 1.8f);
      live++;
      // Done is run from MysterioFade.OnDestroy, so the count drops once however the object is
      // destroyed.
      f.Done = () => live--;
      var lt = t.gameObject.AddComponent<Light>();
      lt.type = LightType.Point;
      lt.color = c;
      lt.range = size * 5f;
      // 2.5 matches the starting intensity that MysterioFade.Update scales down to zero.
      lt.intensity = 2.5f;
    }

    /// <summary>A short fading line.</summary>
    internal static void Tracer(Vector3 a, Vector3 b, Color c, float width, float seconds) {
      if (live > 60 || !GoblinRules.Finite(a) || !GoblinRules.Finite(b)) return;
      var go = new GameObject("Mysterio_Tracer");
      var line = go.AddComponent<LineRenderer>();
      line.sharedMaterial = GoblinAssets.Glow();
      line.positionCount = 2;
      line.SetPosition(0, a);
      line.SetPosition(1, b);
      line.startWidth = width;
      line.endWidth = width * 0.6f;
      line.startColor = c;
      // The far end keeps the same hue at half alpha.
      line.endColor = new Color(c.r, c.g, c.b, c.a * 0.5f);
      line.shadowCastingMode = ShadowCastingMode.Off;
      var f = go.AddComponent<MysterioFade>();
      // Sizes of 0 make MysterioFade skip scaling. Line is set before the fade's Start runs, so
      // Start captures these colours as the fade's baseline.
      f.Begin(seconds, 0f, 0f);
      f.Line = line;
      live++;
      f.Done = () => live--;
    }

    /// <summary>A wide curved trail that fades out.</summary>
    internal static void Trail(Vector3 a, Vector3 b, float seconds) {
      if (live > 60) return;
      var go = new GameObject("Mysterio_Projection");
      var line = go.AddComponent<LineRenderer>();
      line.sharedMaterial = GoblinAssets.Glow();
      line.positionCount = 12;
      var span = b - a;
      // A horizontal vector across the span. A near-vertical span gives almost no cross product,
      // so the code falls back to world right.
      var normal = Vector3.Cross(span.normalized, Vector3.up);
      if (normal.sqrMagnitude < 0.01f) normal = Vector3.right;
      for (int i = 0; i < 12; i++) {
        float u = i / 11f;
        // Adds a sideways wiggle of 1.5 sine cycles (amplitude 0.18) and an up-down arc of one
        // cycle (0.12). Both are scaled by (1 − u), so they fade towards b; both sines are zero at
        // u = 0, so the line starts exactly at a.
        line.SetPosition(i, a + span * u
          + normal * Mathf.Sin(u * Mathf.PI * 3f) * 0.18f * (1f - u)
          + Vector3.up * Mathf.Sin(u * Mathf.PI * 2f) * 0.12f * (1f - u));
      }
      line.startWidth = 0.22f;
      line.endWidth = 0.06f;
      line.startColor = new Color(0.2f, 1f, 0.4f, 0.9f);
      line.endColor = new Color(0.6f, 1f, 0.5f, 0.4f);
      line.shadowCastingMode = ShadowCastingMode.Off;
      var f = go.AddComponent<MysterioFade>();
      f.Begin(seconds, 0f, 0f);
      f.Line = line;
      live++;
      f.Done = () => live--;
    }
  }

  /// <summary>Fades a Mysterio effect out over its lifetime; optionally grows.</summary>
  public sealed class MysterioFade : MonoBehaviour {
    internal LineRenderer Line;
    internal Action Done;
    float start, end, s0, s1;
    Color c0, c1;

    /// <summary>
    /// Called by the spawners right after AddComponent. The 0.02 s floor keeps end − start above
    /// zero for the division in Update.
    /// </summary>
    internal void Begin(float seconds, float fromSize, float toSize) {
      start = Time.time;
      end = start + Mathf.Max(0.02f, seconds);
      s0 = fromSize;
      s1 = toSize;
    }

    /// <summary>
    /// Start runs on the first frame after the component is added, after the spawner has set Line.
    /// It stores the undimmed colours once, so each frame's alpha is scaled from these and not from
    /// already faded values.
    /// </summary>
    void Start() {
      if (Line) { c0 = Line.startColor; c1 = Line.endColor; }
    }

    void Update() {
      float t = Mathf.Clamp01((Time.time - start) / (end - start));
      if (t >= 1f || !GoblinWorld.InBattle) { Destroy(gameObject); return; }
      if (Line) {
        Line.startColor = new Color(c0.r, c0.g, c0.b, c0.a * (1f - t));
        Line.endColor = new Color(c1.r, c1.g, c1.b, c1.a * (1f - t));
      } else if (s1 > 0f) {
        transform.localScale = Vector3.one * Mathf.Lerp(s0, s1, t);
      }
      var lt = GetComponent<Light>();
      // Only flashes carry a Light; it dims linearly from 2.5 to 0.
      if (lt) lt.intensity = 2.5f * (1f - t);
    }

    void OnDestroy() {
      // Cleared after running so the callback cannot fire twice.
      if (Done != null) Done();
      Done = null;
    }
  }

  /// <summary>
  /// A wall of green smoke: it slows and trips up enemies inside it until it
  /// thins out. Covers tells whether a spot lies in a team's own smoke.
  /// </summary>
  public sealed class MysterioSmoke : MonoBehaviour {
    /// <summary>
    /// Active clouds in spawn order, so index 0 is always the oldest.
    /// </summary>
    internal static readonly List<MysterioSmoke> Live = new List<MysterioSmoke>();
    readonly List<GameObject> puffs = new List<GameObject>();
    GUnit owner;
    internal int Team;
    internal float Radius, Until;
    float next;
    /// <summary>
    /// Running totals. Slowed is counted by MysterioSlow.Apply each time it adds a new component,
    /// whether the source is smoke or a trap.
    /// </summary>
    internal static int Spawned, Misses, Slowed;

    internal static MysterioSmoke Spawn(GUnit owner, Vector3 at, float radius,
      float seconds) {
      // Cap how much green cloud the lab can hold: never more than 6 at once.
      while (Live.Count >= 6) {
        // Taken out of the list before being destroyed. Destroy is deferred, so the later Remove
        // in OnDestroy finds nothing.
        var oldest = Live[0];
        Live.RemoveAt(0);
        if (oldest) Destroy(oldest.gameObject);
      }
      var go = new GameObject("Mysterio_Smoke");
      go.transform.position = at;
      var s = go.AddComponent<MysterioSmoke>();
      s.owner = owner;
      s.Team = owner.Team;
      s.Radius = radius;
      s.Until = Time.time + seconds;
      Live.Add(s);
      Spawned++;
      // One puff at the centre and four around it at 110°, 200°, 290° and 20°, each 0.55 × radius
      // out. E.g. radius 4 puts the ring puffs 2.2 from the centre, each of size 2.2.
      for (int i = 0; i < 5; i++) {
        var off = i == 0 ? Vector3.zero
          : Quaternion.Euler(0, i * 90 + 20, 0) * Vector3.forward * radius * 0.55f;
        var p = GoblinVfx.Spawn(GoblinFx.Smoke, at + off + Vector3.up * 0.6f,
          radius * 0.55f, seconds, null, false);
        // Puffs are not parented to the cloud, so OnDestroy has to remove them by hand.
        if (p) s.puffs.Add(p);
      }
      var haze = ScorpionFx.Ball("Mysterio_SmokeHaze", new Color(0.18f, 0.32f, 0.22f, 0.22f), 1f);
      haze.SetParent(go.transform, false);
      // A flattened haze 2r wide and 0.9r tall, lifted by r/4.
      haze.localScale = new Vector3(radius * 2f, radius * 0.9f, radius * 2f);
      haze.localPosition = Vector3.up * radius * 0.25f;
      return s;
    }

    /// <summary>Is this spot filled with friendly Mysterio smoke?</summary>
    internal static bool Covers(Vector3 p, int team) {
      // The test is strict, so a point exactly on the rim is not covered. Entries that are already
      // destroyed fail the bool check and are skipped.
      foreach (var s in Live)
        if (s && s.Team == team && (p - s.transform.position).sqrMagnitude <
            s.Radius * s.Radius) return true;
      return false;
    }

    void Update() {
      if (!GoblinWorld.InBattle || Time.time >= Until) { Destroy(gameObject); return; }
      // Checks enemies only every 0.25 s.
      if (Time.time < next) return;
      next = Time.time + 0.25f;
      // The cloud robs the footing: enemies inside it lag and stumble.
      foreach (var u in GoblinWorld.Enemies(Team, transform.position, Radius).ToArray()) {
        if (MysterioDecoy.IsDecoy(u)) continue;
        // Each 0.45 s slow outlasts the 0.25 s tick, so it stays on while the enemy is inside and
        // lapses about 0.45 s after it leaves.
        MysterioSlow.Apply(u, 0.45f, MysterioRules.SmokeSlow, true);
      }
    }

    void OnDestroy() {
      Live.Remove(this);
      foreach (var p in puffs) if (p) Destroy(p);
    }

    internal static void ClearAll() {
      foreach (var s in Live.ToArray()) if (s) Destroy(s.gameObject);
      // Cleared now because Destroy is deferred; the later OnDestroy Remove calls then do nothing.
      Live.Clear();
    }
  }

  /// <summary>
  /// A charge planted on the ground: it arms after a moment, then blows when
  /// an enemy draws near, hurting, pushing and slowing whoever is in reach.
  /// It fizzles out if nobody comes in time.
  /// </summary>
  public sealed class MysterioTrap : MonoBehaviour {
    internal MysterioController Owner;
    internal static readonly List<MysterioTrap> Live = new List<MysterioTrap>();
    Transform device;
    int team;
    float armAt, until, next;
    bool fired;
    Transform lure;
    internal static int Placed, Fired, Expired;

    internal static MysterioTrap Place(MysterioController owner, Vector3 at) {
      // This owner's traps only, oldest first because Live keeps placement order.
      var pile = Live.Where(x => x && x.Owner == owner).ToList();
      // Evicts until the owner is below TrapMax. The Count > 0 guard ends the loop when TrapMax is
      // 0 or less.
      while (pile.Count >= MysterioRules.TrapMax && pile.Count > 0) {
        var old = pile[0];
        pile.RemoveAt(0);
        Live.Remove(old);
        if (old) Destroy(old.gameObject);
      }
      // With TrapMax below 1 the owner's old traps are removed and nothing new is placed.
      if (MysterioRules.TrapMax < 1) return null;
      var go = new GameObject("Mysterio_Trap");
      go.transform.position = at;
      var t = go.AddComponent<MysterioTrap>();
      t.Owner = owner;
      t.team = owner.Self.Team;
      // Both arming and expiry are timed from placement.
      t.armAt = Time.time + MysterioRules.TrapArm;
      t.until = Time.time + MysterioRules.TrapSeconds;
      // The buried device: a dark disc, and a faint green glint over it.
      t.device = ScorpionFx.Ball("Mysterio_TrapCharge",
        new Color(0.15f, 0.35f, 0.2f, 0.8f), 1f);
      t.device.SetParent(go.transform, false);
      t.device.localScale = new Vector3(0.34f, 0.07f, 0.34f);
      t.device.localPosition = Vector3.up * 0.04f;
      t.lure = ScorpionFx.Ball("Mysterio_TrapLure", new Color(0.3f, 1f, 0.45f, 0.55f), 1f);
      t.lure.SetParent(go.transform, false);
      t.lure.localScale = Vector3.one * 0.32f;
      t.lure.localPosition = Vector3.up * 1.1f;
      Live.Add(t);
      Placed++;
      MysterioFx.Flash(at + Vector3.up * 0.3f, new Color(0.3f, 1f, 0.45f), 0.5f);
      return t;
    }

    void Update() {
      // The == null test catches a plain null; !Owner also catches a destroyed Unity object.
      if (!GoblinWorld.InBattle || Owner == null || !Owner) {
        Destroy(gameObject);
        return;
      }
      if (Time.time >= until) {
        Expired++;
        MysterioFx.Flash(transform.position + Vector3.up * 0.5f,
          new Color(0.3f, 0.8f, 0.4f), 0.35f);
        Destroy(gameObject);
        return;
      }
      // It pulses while it waits for its tread.
      bool armed = Time.time >= armAt;
      // Disarmed traps hold a steady 0.6 scale; armed ones pulse between 0.75 and 1.25.
      float pulse = armed ? 1f + 0.25f * Mathf.Sin(Time.time * 7f) : 0.6f;
      if (lure) {
        lure.localPosition = Vector3.up * (1.1f + 0.12f * Mathf.Sin(Time.time * 2.3f));
        lure.localScale = Vector3.one * 0.32f * pulse;
        lure.Rotate(0f, 180f * Time.deltaTime, 0f);
      }
      // Once armed, it looks for enemies at most every 0.12 s.
      if (!armed || fired || Time.time < next) return;
      next = Time.time + 0.12f;
      foreach (var u in GoblinWorld.Enemies(team, transform.position,
          MysterioRules.TrapTrigger)) {
        if (MysterioDecoy.IsDecoy(u)) continue;
        // The first enemy in range that is not a decoy sets it off.
        Explode();
        break;
      }
    }

    void Explode() {
      fired = true;
      Fired++;
      var p = transform.position + Vector3.up * 0.3f;
      GoblinVfx.Spawn(GoblinFx.Explosion, p, 0.9f, 1.2f, null, false);
      MysterioFx.Flash(p, new Color(0.35f, 1f, 0.5f), 1.1f);
      // The owner's unit is credited with the damage; it is null if the controller is gone.
      GUnit owner = Owner != null ? Owner.Self : null;
      foreach (var u in GoblinWorld.Enemies(team, p, MysterioRules.TrapRadius)
          .ToArray()) {
        if (MysterioDecoy.IsDecoy(u)) continue;
        RaycastHit hit;
        // Enemies with no clear line from the blast to their chest take no damage, push or slow.
        if (GoblinWorld.Blocked(p, u.Chest, out hit)) continue;
        // Falloff runs from 1 at the centre to 0.4 at the edge, e.g. half the radius away gives 1
        // − 0.5 × 0.6 = 0.7.
        float f = 1f - Mathf.Clamp01(Vector3.Distance(p, u.Position) /
          MysterioRules.TrapRadius) * 0.6f;
        var away = u.Position - p;
        away.y = 0f;
        // Horizontal push direction; a unit standing right on the blast is pushed along world
        // forward.
        away = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward;
        u.Damage(MysterioRules.TrapDamage * f, away, owner);
        // Mass scaling: mass 100 gives 500/100 = 5, clamped to 1.1; mass 1000 gives 0.5; anything
        // heavier than about 3333 hits the 0.15 floor.
        float k = Mathf.Clamp(500f / Mathf.Max(60f, u.Mass), 0.15f, 1.1f);
        u.Push((away * 6f + Vector3.up * 3f) * f * k, 14f);
        MysterioSlow.Apply(u, 1.5f, 0.4f, true);
      }
      // A blast counts as Fired and not Expired, and the trap is gone after one explosion.
      Destroy(gameObject);
    }

    void OnDestroy() { Live.Remove(this); }

    internal static void ClearAll() {
      foreach (var t in Live.ToArray()) if (t) Destroy(t.gameObject);
      Live.Clear();
    }
  }

  /// <summary>
  /// Slows a unit as if the ground turned to treacle under them, and gives it
  /// a chance to stumble.
  /// </summary>
  public sealed class MysterioSlow : MonoBehaviour {
    GUnit victim;
    /// <summary>
    /// Each rigidbody's drag from before this slow was added, restored on removal.
    /// </summary>
    readonly Dictionary<Rigidbody, float> drag = new Dictionary<Rigidbody, float>();
    float until, nudge, amount;
    bool stumble;

    internal static void Apply(GUnit u, float seconds, float slow,
        bool stumble) {
      // Missing or dead units are ignored.
      if (u == null || !u.Unit || !u.Alive) return;
      var s = u.Unit.GetComponent<MysterioSlow>();
      if (!s) {
        s = u.Unit.gameObject.AddComponent<MysterioSlow>();
        MysterioSmoke.Slowed++;
      }
      s.victim = u;
      // Duration can only be extended, never shortened.
      s.until = Mathf.Max(s.until, Time.time + seconds);
      // Once any source asks for stumbling it stays on for the component's life.
      s.stumble |= stumble;
      // Only a stronger slow is reapplied. The old drag is restored first, then slow × 4 is added,
      // e.g. a trap's 0.4 adds 1.6. A weaker or equal slow only extends the time, so amount never
      // falls.
      if (slow > s.amount) {
        s.Restore();
        s.amount = slow;
        foreach (var b in u.Bodies)
          if (b && !b.isKinematic) {
            s.drag[b] = b.drag;
            b.drag = b.drag + slow * 4f;
          }
      }
    }

    void Restore() {
      foreach (var kv in drag) if (kv.Key) kv.Key.drag = kv.Value;
      drag.Clear();
    }

    void FixedUpdate() {
      if (victim == null || !victim.Unit || !victim.Alive ||
          Time.time > until || !GoblinWorld.InBattle) {
        // Removes only this component; OnDestroy then restores the drag.
        Destroy(this);
        return;
      }
      if (stumble && Time.time >= nudge) {
        // Stumbling pushes the unit a random horizontal 0.9 every 0.6–1.1 s.
        nudge = Time.time + UnityEngine.Random.Range(0.6f, 1.1f);
        var d = UnityEngine.Random.insideUnitCircle.normalized * 0.9f;
        victim.Push(new Vector3(d.x, 0, d.y), 1.2f);
      }
    }

    void OnDestroy() { Restore(); }
  }

  /// <summary>
  /// He walks as a towering ghost over the battle: a soft holograph of him,
  /// growing in, raising his arms, then flickering out like a mirage.
  /// </summary>
  public sealed class MysterioGiant : MonoBehaviour {
    internal static readonly List<MysterioGiant> Live = new List<MysterioGiant>();
    MeshyRig rig;
    Transform root;
    Transform[] bones;
    SkinnedMeshRenderer view;
    float start, length, size;
    int lArm, rArm, lFore, rFore, spine2;
    Quaternion[] baseRot;

    internal static MysterioGiant Create(Vector3 at, float heading, float height,
      float seconds) {
      var rig = MeshyRig.Get("Mysterio");
      // With no rig loaded, no giant is made and the caller gets null.
      if (rig == null) return null;
      var go = new GameObject("Mysterio_Giant");
      var m = go.AddComponent<MysterioGiant>();
      m.rig = rig;
      m.start = Time.time;
      m.length = seconds;
      // Scale that maps the model to the requested height, e.g. height 12 on a 2-unit model gives
      // 6.
      m.size = height / rig.ModelHeight;
      m.root = go.transform;
      m.root.SetPositionAndRotation(at, Quaternion.Euler(0f, heading, 0f));
      m.bones = new Transform[rig.Names.Length];
      for (int i = 0; i < rig.Names.Length; i++) {
        var b = new GameObject("Mysterio_Giant_" + rig.Names[i]).transform;
        // A bone's parent is read from m.bones while the loop runs, so each parent must come
        // earlier in the rig's list. A negative parent attaches the bone to the root.
        b.SetParent(rig.Parents[i] < 0 ? m.root : m.bones[rig.Parents[i]],
          false);
        b.localPosition = rig.RestPos[i];
        b.localRotation = rig.Idle[i];
        m.bones[i] = b;
      }
      m.bones[0].localPosition = rig.IdleHips;
      var view = new GameObject("Mysterio_Giant_View");
      view.transform.SetParent(m.root, false);
      m.view = view.AddComponent<SkinnedMeshRenderer>();
      m.view.sharedMesh = rig.Mesh;
      m.view.bones = m.bones;
      m.view.rootBone = m.bones[0];
      var mats = new Material[rig.SubMeshes];
      // Every submesh gets the hologram material.
      for (int i = 0; i < mats.Length; i++) mats[i] = rig.Hologram;
      m.view.sharedMaterials = mats;
      // The renderer keeps updating its bounds even when the giant is off screen.
      m.view.updateWhenOffscreen = true;
      m.view.shadowCastingMode = ShadowCastingMode.Off;
      m.lArm = rig.Bone("LeftArm");
      m.rArm = rig.Bone("RightArm");
      m.lFore = rig.Bone("LeftForeArm");
      m.rFore = rig.Bone("RightForeArm");
      m.spine2 = rig.Bone("Spine2");
      // Snapshot of the idle pose. LateUpdate resets to it every frame, so the arm rotations do
      // not build up.
      m.baseRot = m.bones.Select(b => b.localRotation).ToArray();
      Live.Add(m);
      return m;
    }

    void LateUpdate() {
      float age = Time.time - start;
      if (age >= length || !GoblinWorld.InBattle) {
        Destroy(gameObject);
        return;
      }
      // A quick grow-in to full height, then a swell and a fade.
      float rise = Mathf.Clamp01(age / 0.5f);
      // Smoothstep: scale eases from 0.25 to 1 over the first 0.5 s.
      rise = rise * rise * (3f - 2f * rise);
      // fade stays 1 until the last 0.45 s and the giant swells by up to 25% as it falls. E.g.
      // 0.225 s before the end fade is 0.5 and scale is ×1.125.
      float fade = Mathf.Clamp01((length - age) / 0.45f);
      root.localScale = Vector3.one * size * Mathf.Lerp(0.25f, 1f, rise)
        * (1f + (1f - fade) * 0.25f);
      // The arms lift from 0.4 s to 1.1 s, then flare from 1.1 s to 1.6 s.
      float lift = Mathf.Clamp01((age - 0.4f) / 0.7f);
      float flare = Mathf.Clamp01((age - 1.1f) / 0.5f);
      for (int i = 0; i < bones.Length; i++) bones[i].localRotation = baseRot[i];
      var right = root.right;
      var forward = root.forward;
      // Both arms rise toward the battlefield, then flare wide.
      foreach (int side in new[] { -1, 1 }) {
        var arm = bones[side < 0 ? lArm : rArm];
        var fore = bones[side < 0 ? lFore : rFore];
        // Applied in world space on top of the reset pose. At full lift each arm turns 70° about
        // forward; at full flare it turns 30° about forward and −55° about right. The side sign
        // mirrors the two arms.
        arm.rotation = Quaternion.AngleAxis(-side * (70f * lift - 40f * flare),
          forward) * Quaternion.AngleAxis(-55f * flare, right) * arm.rotation;
        fore.rotation = Quaternion.AngleAxis(-25f * lift, right) * fore.rotation;
      }
      bones[spine2].rotation = Quaternion.AngleAxis(-10f * lift + 18f * flare,
        right) * bones[spine2].rotation;
      // Once fade drops to 0.15 or below, the giant flickers, showing for 60% of each 1/14 s
      // cycle.
      view.enabled = fade > 0.15f || Mathf.Repeat(Time.time * 14f, 1f) > 0.4f;
    }

    void OnDestroy() { Live.Remove(this); }

    internal static void ClearAll() {
      // Live is cleared at once because Destroy is deferred, so the later Remove calls in
      // OnDestroy do nothing.
      foreach (var g in Live.ToArray()) if (g) Destroy(g.gameObject);
      Live.Clear();
    }
  }
}
