using System;
using System.Collections.Generic;
using UnityEngine;

namespace MarvelPrototype.GreenGoblin
{
  // ----------------------------------------------------------------------------
  // One tentacle of the boss: a fixed base at its socket, a chain of repeated
  // units along a curve, and a hub carrying two fingers that open and close.
  // The tip is driven by scripted commands, swept for hits while striking, and
  // mirrored by a kinematic Rigidbody claw so the arm collides for real.
  // ----------------------------------------------------------------------------
  internal sealed class OckArm
  {
    internal const float MaxLength = 8f;

    internal readonly int Index;
    internal ArmTask Task = ArmTask.Ready;
    internal Vector3 Tip;
    internal Vector3 Planted;
    internal bool HasPlant;
    internal float Open;
    internal float Length;
    internal float MaxObservedLength;
    internal int UnitsShown;
    internal readonly HashSet<int> Hit = new HashSet<int>();

    internal GUnit Holding;
    internal Transform Item;
    internal float ItemBonus;
    internal float ItemUntil;
    internal Action<OckArm, GUnit, Vector3> OnHit;
    internal Rigidbody Claw;
    // direction the tool bites along: the tip runs this way, the claw turns FROM
    // this, so when the arm swings across the pose the stab follows the motion
    internal Vector3 TipDir = Vector3.down;

    readonly Transform socket, root, baseT, hub, fingerUp, fingerDown;
    readonly List<Transform> units = new List<Transform>();
    // socket-local attachment normal
    readonly Vector3 outLocal;
    // fixed finger positions on the hub; the fingers only rotate about X to open
    readonly Vector3 fingerUpPos, fingerDownPos;
    readonly float scale, pitch, clawLen;
    readonly int maxUnits;
    readonly GUnit owner;
    IEnumerator<ArmCmd> program;
    ArmCmd cmd;
    // when THIS command became current
    float cmdStart;
    Vector3 prevTip;   // the tip last tick, for the swept sphere

    internal OckArm(int index, GUnit owner, Transform socket, Vector3 outLocal, float scale)
    {
      Index = index;
      this.owner = owner;
      this.socket = socket;
      this.outLocal = outLocal.normalized;
      this.scale = scale;
      var pack = TexturedPack.Get("OckTentacle.bin", "OckTentacle_Base.png",
        "OckTentacle_MS.png");
      pitch = 0.164f * scale; clawLen = 0.47f * scale;
      // One spare unit over the count that fills MaxLength, so ceiling rounding in Render never
      // exceeds the budget.
      maxUnits = Mathf.CeilToInt(MaxLength / pitch) + 1;
      root = new GameObject("Ock_Arm_" + index + "_" + owner.Id).transform;
      baseT = pack.Part("Base", root, "Ock_Base");
      baseT.localScale = Vector3.one * scale;
      hub = pack.Part("Hub", root, "Ock_Hub");
      hub.localScale = Vector3.one * scale;
      fingerUpPos = new Vector3(0f, 0.141f, 0.205f); fingerDownPos = new Vector3(0f, -0.125f, 0.215f);
      fingerUp = pack.Part("FingerUp", hub, "Ock_FingerUp");
      fingerDown = pack.Part("FingerDown", hub, "Ock_FingerDown");
      var cobj = new GameObject("Ock_Claw_" + index); cobj.transform.SetParent(root, false);
      Claw = cobj.AddComponent<Rigidbody>();
      Claw.isKinematic = true; Claw.useGravity = false; Claw.interpolation = RigidbodyInterpolation.Interpolate;
      Tip = SocketPos + OutDir * 1.2f * scale; prevTip = Tip;
    }

    internal Vector3 SocketPos => socket != null ? socket.position : owner.Chest;
    internal Vector3 OutDir => socket != null ? socket.TransformDirection(outLocal).normalized
      : -owner.Forward;
    // the longest reachable pose from the socket
    internal float Reach => 7.52f;

    internal bool Busy => program != null;
    internal bool Free => Task == ArmTask.Ready && program == null;

    // run one of the scripted behaviours
    internal void Run(IEnumerable<ArmCmd> steps)
    {
      // The first command starts immediately. An empty program leaves the arm Ready at once.
      program = steps.GetEnumerator(); cmd = null; Hit.Clear(); Next();
    }
    internal void Cancel()
    {
      program = null; cmd = null;
      // Supporting and Limp outlive a cancelled program; every other task returns to Ready.
      if (Task != ArmTask.Supporting && Task != ArmTask.Limp) Task = ArmTask.Ready;
    }
    void Next()
    {
      if (program != null && program.MoveNext())
      {
        cmd = program.Current; cmdStart = Time.time; Task = cmd.Task;
        if (cmd.Enter != null) cmd.Enter();
      }
      else { program = null; cmd = null; if (Task != ArmTask.Supporting && Task != ArmTask.Limp) Task = ArmTask.Ready; }
    }

    internal void Tick(float dt)
    {
      // prevTip must be recorded before the tip moves, because Sweep and TipDir both use this
      // tick's displacement.
      prevTip = Tip;
      // The timed release is checked before moving, so an expired item is dropped before it can
      // add bonus damage this tick.
      if (Item && Time.time >= ItemUntil) DropItem();
      if (cmd != null)
      {
        Vector3 goal = cmd.Goal != null ? cmd.Goal() : Tip;
        Tip = Vector3.MoveTowards(Tip, goal, cmd.Speed * dt);
        Open = Mathf.MoveTowards(Open, cmd.Open, dt * 5f);
        Vector3 mv = Tip - prevTip;
        if (mv.sqrMagnitude > 1e-6f) TipDir = Vector3.Slerp(TipDir, mv.normalized, dt * 10f);
        if (cmd.Strike) Sweep();
        // a command ends on its clock, on reaching its goal if asked to, or on
        // its own Done hook
        bool atGoal = (Tip - goal).sqrMagnitude < 2.5e-3f; // 5 cm radius
        // Next runs at most once per tick, so a command that ends at once still lasts one tick.
        if (Time.time - cmdStart >= cmd.Time || (cmd.Until && atGoal) || (cmd.Done != null && cmd.Done()))
          Next();
      }
      else if (Task == ArmTask.Supporting && HasPlant) // held pose, not a stale prev tip
      {
        Tip = Planted; Vector3 dn = Vector3.down;
        TipDir = Vector3.Slerp(TipDir, dn, dt * 6f); Open = Mathf.MoveTowards(Open, 0.55f, dt * 3f);
      }
      // limit
      Vector3 sp = SocketPos;
      Vector3 off = Tip - sp;
      // The clamp runs after every move, including the planted pose. A plant beyond reach is
      // dropped so the arm does not keep a support it cannot hold.
      if (off.magnitude > Reach) { Tip = sp + off.normalized * Reach; if (Task == ArmTask.Supporting) HasPlant = false; }
      if (Claw)
      {
        Claw.MovePosition(Tip);
        // The up hint switches to forward near vertical, because LookRotation is degenerate when
        // the view and up vectors are parallel.
        Claw.MoveRotation(Quaternion.LookRotation(TipDir.sqrMagnitude > 0.01f ? TipDir : Vector3.down,
          Mathf.Abs(Vector3.Dot(TipDir, Vector3.up)) > 0.95f ? Vector3.forward : Vector3.up));
      }
    }

    // the tentacle is colliding, not faked; swing across the pose and you hit
    static readonly RaycastHit[] hits = new RaycastHit[24];
    void Sweep()
    {
      Vector3 mv = Tip - prevTip; float d = mv.magnitude;
      float rad = 0.22f * scale;
      // Sweeping from last tick's tip along this tick's motion catches anything passed between
      // frames. With no motion, a tiny cast at the tip still tests for overlap in place.
      int n = d > 1e-4f ? Physics.SphereCastNonAlloc(prevTip, rad, mv / d, hits, d, ~0, QueryTriggerInteraction.Ignore)
        : Physics.SphereCastNonAlloc(Tip, rad, Vector3.up, hits, 0.01f, ~0, QueryTriggerInteraction.Ignore);
      for (int i = 0; i < n; i++)
      {
        var c = hits[i].collider;
        if (!c || owner.Owns(c)) continue;
        var gl = c.GetComponentInParent<GoblinGlider>();
        // A glider counts once per run through Hit, keyed by instance id, and only while mounted.
        // It never falls through to the unit check.
        if (gl != null) { if (gl.Team != owner.Team && gl.Mounted && Hit.Add(gl.GetInstanceID())) gl.Damage(80f, "tentacle"); continue; }
        var u = GoblinWorld.Get(c);
        // Hit is cleared only in Run, so each target takes at most one hit per scripted program,
        // however many ticks it stays inside the sweep.
        if (u != null && u.Team != owner.Team && u.Alive && Hit.Add(u.Id))
        {
          // A zero hit point comes from casts that start already overlapping the collider, so the
          // tip stands in for the contact.
          if (OnHit != null) OnHit(this, u, hits[i].point == Vector3.zero ? Tip : hits[i].point);
          // The held item's bonus is applied only if the OnHit damage left the target alive.
          if (Item && ItemBonus > 0f && u.Alive) u.Damage(ItemBonus, mv.sqrMagnitude > 1e-6f ? mv.normalized : TipDir, owner);
        }
      }
    }

    // The units keep constant spacing along one Bezier curve from the socket to
    // the hub; the hub carries the two fingers that open and close together.
    static readonly Vector3[] curve = new Vector3[25];
    static readonly float[] arc = new float[25];
    static Vector3 Bez(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float t)
    {
      float u = 1 - t;
      return u * u * u * a + 3 * u * u * t * b + 3 * u * t * t * c + t * t * t * d;
    }
    internal void Render(Vector3 bodyUp)
    {
      if (!root) return;
      Vector3 p0 = SocketPos;
      Vector3 outDir = OutDir;
      Vector3 biteDir = TipDir.sqrMagnitude > 0.01f ? TipDir.normalized : (Tip - p0).normalized;
      // The curve ends a claw length behind the tip along the bite direction, so the hub and
      // fingers cover the remaining distance.
      Vector3 p3 = Tip - biteDir * clawLen;
      // Solve the visible chain first; if it would exceed MaxLength, shorten the
      // curve handles rather than shrinking the units.
      float handle = Mathf.Clamp(Vector3.Distance(p0, p3) * 0.42f, 0.25f * scale, 2.6f);
      float len = 0f;
      // Up to three tries, each cutting the handles to 60%; if the chain still exceeds MaxLength
      // after the third, the last curve is kept as is.
      for (int attempt = 0; attempt < 3; attempt++)
      {
        Vector3 p1 = p0 + outDir * handle, p2 = p3 - biteDir * handle;
        len = 0f; curve[0] = p0; arc[0] = 0f;
        for (int i = 1; i < curve.Length; i++)
        {
          curve[i] = Bez(p0, p1, p2, p3, i / (float)(curve.Length - 1));
          len += Vector3.Distance(curve[i - 1], curve[i]); arc[i] = len;
        }
        if (len + clawLen <= MaxLength) break;
        handle *= 0.6f;
      }
      Length = len + clawLen; MaxObservedLength = Mathf.Max(MaxObservedLength, Length);
      // Whole units at near-constant spacing: a 1.0 curve at scale 1 (pitch 0.164) gives ceil(6.1)
      // = 7 units, each 1/7 apart. At least one unit is always shown, and never more than were
      // budgeted.
      int n = Mathf.Clamp(Mathf.CeilToInt(len / pitch), 1, maxUnits);
      float step = len / n;
      UnitsShown = n;
      while (units.Count < n)
      {
        var u = TexturedPack.Get("OckTentacle.bin", "OckTentacle_Base.png",
          "OckTentacle_MS.png").Part("Unit", root, "Ock_Unit");
        u.localScale = Vector3.one * scale;
        units.Add(u);
      }
      // frames parallel along each segment, as one creature does not twist itself
      Vector3 uAxis = Vector3.ProjectOnPlane(bodyUp, outDir);
      if (uAxis.sqrMagnitude < 1e-4f) uAxis = Vector3.ProjectOnPlane(Vector3.forward, outDir);
      uAxis.Normalize();
      baseT.SetPositionAndRotation(p0, Quaternion.LookRotation(outDir, uAxis));
      int seg = 0;
      for (int i = 0; i < units.Count; i++)
      {
        var t = units[i];
        if (i >= n) { if (t.gameObject.activeSelf) t.gameObject.SetActive(false); continue; }
        if (!t.gameObject.activeSelf) t.gameObject.SetActive(true);
        float s0 = i * step, s1 = s0 + step;
        Vector3 a = At(s0, ref seg), b = At(s1, ref seg);
        Vector3 dir = b - a; if (dir.sqrMagnitude < 1e-8f) dir = outDir; dir.Normalize();
        uAxis = Vector3.ProjectOnPlane(uAxis, dir);
        if (uAxis.sqrMagnitude < 1e-4f) uAxis = Vector3.ProjectOnPlane(Vector3.up, dir);
        uAxis.Normalize();
        t.SetPositionAndRotation(a, Quaternion.LookRotation(dir, uAxis));
      }
      uAxis = Vector3.ProjectOnPlane(uAxis, biteDir);
      if (uAxis.sqrMagnitude < 1e-4f) uAxis = Vector3.ProjectOnPlane(Vector3.up, biteDir);
      hub.SetPositionAndRotation(p3, Quaternion.LookRotation(biteDir, uAxis.normalized));
      // Open is clamped to 0..1 and maps to -8° (slightly crossed) through 38°. The fingers turn
      // in opposite senses about X.
      float ang = Mathf.Lerp(-8f, 38f, Mathf.Clamp01(Open));
      fingerUp.localPosition = fingerUpPos;
      fingerUp.localRotation = Quaternion.Euler(-ang, 0f, 0f);
      fingerDown.localPosition = fingerDownPos;
      fingerDown.localRotation = Quaternion.Euler(ang, 0f, 0f);
    }
    static Vector3 At(float s, ref int seg)
    {
      while (seg < arc.Length - 2 && arc[seg + 1] < s) seg++;
      float span = arc[seg + 1] - arc[seg];
      float f = span > 1e-6f ? (s - arc[seg]) / span : 0f;
      return Vector3.Lerp(curve[seg], curve[seg + 1], Mathf.Clamp01(f));
    }

    // ------------------------------------------------------------------
    // Item use: pick a prop up whole, swing it, and drop it.
    // The held copy is visual only: joints, scripts, colliders and bodies are
    // stripped, so nothing on the original can fight the claw. The clone is
    // made under an inactive parent so none of its scripts ever wake.
    internal static Transform VisualCopy(GameObject src)
    {
      // Instantiating under an inactive parent keeps Awake and OnEnable from running on the copy
      // before its scripts are destroyed.
      var gate = new GameObject("Ock_ItemGate");
      gate.SetActive(false);
      try
      {
        var copy = UnityEngine.Object.Instantiate(src, gate.transform, true);
        copy.name = "Ock_Item_" + src.name;
        // Joints are removed before bodies, because a Rigidbody cannot be destroyed while a Joint
        // still depends on it.
        foreach (var j in copy.GetComponentsInChildren<Joint>(true)) UnityEngine.Object.DestroyImmediate(j);
        foreach (var mb in copy.GetComponentsInChildren<MonoBehaviour>(true)) UnityEngine.Object.DestroyImmediate(mb);
        foreach (var c in copy.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
        foreach (var rb in copy.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(rb);
        foreach (var r in copy.GetComponentsInChildren<Renderer>(true)) r.enabled = true;
        copy.transform.SetParent(null, true);
        return copy.transform;
      }
      finally { UnityEngine.Object.Destroy(gate); }
    }
    internal void HoldItem(Transform item, float bonus, float seconds)
    {
      // Only one item is held at a time; a new grab drops the old one with full drop physics.
      if (Item) DropItem();
      Item = item; ItemBonus = bonus; ItemUntil = Time.time + seconds;
      item.SetParent(hub, true);
      // Parenting keeps the world pose, then the item is snapped to the tip.
      item.position = Tip;
      item.gameObject.SetActive(true);
    }
    internal void DropItem()
    {
      if (!Item) return;
      Transform i = Item; Item = null; ItemBonus = 0f;
      i.SetParent(null, true);
      var rb = i.gameObject.AddComponent<Rigidbody>();
      rb.mass = 2f; rb.velocity = Vector3.down;
      // a small box collider centred on the visual so the dropped prop lands
      var col = i.gameObject.AddComponent<BoxCollider>();
      var r = i.GetComponentInChildren<Renderer>();
      if (r)
      {
        // The collider is centred on the renderer's bounds, because a prop's pivot may sit far
        // from its mesh.
        col.center = i.InverseTransformPoint(r.bounds.center);
        col.size = Vector3.one * 0.2f;
      }
      // A dropped prop is removed after 8 seconds whether or not anything else still refers to it.
      UnityEngine.Object.Destroy(i.gameObject, 8f);
      OckController.WeaponsDropped++;
    }

    internal void Destroy()
    {
      program = null;
      if (Item) UnityEngine.Object.Destroy(Item.gameObject);
      if (root) UnityEngine.Object.Destroy(root.gameObject);
    }
  }
}
