/*
 * Simulates a cloak as a 9 by 11 grid of points using Verlet integration and distance constraints,
 * with its top row pinned to the wearer's torso. Step integrates gravity, noise and a
 * mode-dependent force, re-pins row 0, then runs three constraint passes with a body capsule and a
 * ground check. It then rebuilds a double-sided grid mesh. Once Skin binds an authored mesh, the
 * grid mesh is hidden and StepSkin bends that mesh by the grid's offsets from rest.
 */
using UnityEngine;

namespace MarvelPrototype;

internal sealed class StrangeCloak
{
    /// <summary>
    /// Billow's (x - 4) and Strike's x == 8 both assume W is 9.
    /// </summary>
    private const int W = 9, H = 11;
    private readonly Mesh mesh;
    internal readonly GameObject Root;
    private readonly UnitRef self;
    private readonly Transform torso;
    internal CloakMode Mode;
    internal Vector3 Focus;
    /// <summary>
    /// p holds the current positions and q the previous ones; their difference is the velocity.
    /// </summary>
    private readonly Vector3[] p = new Vector3[W * H], q = new Vector3[W * H];
    /// <summary>
    /// Every node appears twice; the second half is used by the back face.
    /// </summary>
    private readonly Vector3[] verts = new Vector3[W * H * 2];
    /// <summary>
    /// Per-node offsets from rest, rewritten by each StepSkin call.
    /// </summary>
    private readonly Vector3[] disp = new Vector3[W * H];
    private Mesh skin;                 // deformed copy of the authored cloak mesh
    private GameObject skinRoot;
    private Vector3[] skinRest, skinOut;
    private Vector2[] skinGrid;
    private bool primed;
    private float seed;

    internal StrangeCloak(UnitRef u, Transform torsoCarrier, Material cloth)
    {
        // The random seed keeps separate cloaks from sharing the same noise.
        self = u; torso = torsoCarrier; seed = Random.value * 10f;
        Root = new GameObject("Marvel_Strange_CloakOfLevitation");
        mesh = new Mesh { name = "Marvel_Strange_Cloak" };
        mesh.MarkDynamic();
        var tris = new System.Collections.Generic.List<int>();
        for (int y = 0; y < H - 1; y++) for (int x = 0; x < W - 1; x++)
        {
            // i is the top-left corner of the quad, j is to its right, k is below it and l is
            // below-right.
            int i = y * W + x, j = i + 1, k = i + W, l = k + 1;
            tris.AddRange(new[] { i, k, j, j, k, l });
            // The back face uses the second vertex copy with reversed winding, so the two faces
            // point opposite ways.
            int b = W * H; tris.AddRange(new[] { b + i, b + j, b + k, b + j, b + l, b + k });
        }
        // Vertices are assigned before triangles because Unity rejects indices beyond the current
        // vertex count.
        mesh.vertices = verts; mesh.triangles = tris.ToArray();
        Root.AddComponent<MeshFilter>().sharedMesh = mesh;
        Root.AddComponent<MeshRenderer>().sharedMaterial = cloth;
    }

    private static Vector3 PinLocal(int x)
    {
        float t = x / (float)(W - 1);
        // The middle pin sits at y 0.26 and z -0.18, and the edge pins at y 0.23 and z -0.16, so
        // the collar rises and sits farther back at the center.
        return new Vector3(Mathf.Lerp(-0.27f, 0.27f, t), 0.26f - Mathf.Abs(t - 0.5f) * 0.06f, -0.16f - (1f - Mathf.Abs(t - 0.5f) * 2f) * 0.02f);
    }
    private Vector3 Pin(int x) => torso.position + torso.rotation * (PinLocal(x) * self.Scale);

    /// <summary>True when an authored cloak mesh is skinned and replaces the grid quads.</summary>
    internal bool Skinned => skin != null;

    /// <summary>Binds the hero's authored cloak mesh to the cloth grid.</summary>
    internal void Skin(HeroProps props)
    {
        if (props == null || !props.Has("Cloak")) return;
        var src = props.Mesh("Cloak");
        // Working on a copy leaves the source mesh unchanged.
        skin = Object.Instantiate(src);
        skin.name = "Marvel_Strange_CloakSkin";
        skin.MarkDynamic();
        skinRest = src.vertices;
        skinOut = new Vector3[skinRest.Length];
        skinGrid = new Vector2[skinRest.Length];
        // Map each vertex to the 9x11 grid by its rest position (x across, downward).
        float minX = float.MaxValue, maxX = float.MinValue;
        foreach (var v in skinRest) { minX = Mathf.Min(minX, v.x); maxX = Mathf.Max(maxX, v.x); }
        for (int i = 0; i < skinRest.Length; i++)
        {
            var v = skinRest[i];
            // gx spreads the mesh's x range over columns 0 to 8. gy counts 0.115 rows down from
            // height 0.26; for example, y = 0.03 maps to row 2.
            float gx = Mathf.Clamp01((v.x - minX) / Mathf.Max(0.0001f, maxX - minX)) * (W - 1);
            float gy = Mathf.Clamp((0.26f - v.y) / 0.115f, 0f, H - 1);
            skinGrid[i] = new Vector2(gx, gy);
        }
        skinRoot = new GameObject("Marvel_Strange_CloakOfLevitation_Skin");
        skinRoot.AddComponent<MeshFilter>().sharedMesh = skin;
        skinRoot.AddComponent<MeshRenderer>().sharedMaterials = props.Materials;
        // The grid is still simulated; it now only drives the skin.
        Root.GetComponent<MeshRenderer>().enabled = false; // grid becomes solver only
    }

    /// <summary>Deform the skinned cloth from its pinned grid every frame.</summary>
    private void StepSkin()
    {
        if (skin == null) return;
        float s = self.Scale;
        var rotN = torso.rotation; var origin = torso.position;

        // Offset field per grid node: solved position minus the rest position (row 0 is pinned).
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                // This rest layout matches the priming shape in Step but uses torso space: each
                // row hangs 0.115 lower and 0.05 farther back.
                var rest = origin + rotN * ((PinLocal(x) + new Vector3(0f, -y * 0.115f, -0.05f * y)) * s);
                disp[y * W + x] = y == 0 ? Vector3.zero : p[y * W + x] - rest;
            }
        // Bilinear interpolation of the offset field across each authored vertex.
        for (int i = 0; i < skinRest.Length; i++)
        {
            var g = skinGrid[i];
            // The clamp keeps gx+1 and gy+1 in range; a vertex on the last column gets gx 7 and fx
            // 1.
            int gx = Mathf.Min(W - 2, (int)g.x), gy = Mathf.Min(H - 2, (int)g.y);
            float fx = g.x - gx, fy = g.y - gy;
            var a = Vector3.Lerp(disp[gy * W + gx], disp[gy * W + gx + 1], fx);
            var b = Vector3.Lerp(disp[(gy + 1) * W + gx], disp[(gy + 1) * W + gx + 1], fx);
            var off = Vector3.Lerp(a, b, fy);
            // The result is in world space, which is why skinRoot sits at the origin with no
            // rotation.
            skinOut[i] = origin + rotN * (skinRest[i] * s) + off;
        }
        skinRoot.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
        skin.vertices = skinOut;
        skin.RecalculateNormals();
        skin.RecalculateBounds();
    }

    internal void Step(float dt, Vector3 forward)
    {
        if (!torso) { Root.SetActive(false); return; }
        float s = self.Scale, segment = 0.115f * s;
        forward = forward.sqrMagnitude > 0.01f ? forward.normalized : Vector3.forward;
        var right = Vector3.Cross(Vector3.up, forward);

        // The first Step lays the grid out hanging, with p equal to q so that it starts at rest.
        if (!primed)
        {
            for (int y = 0; y < H; y++) for (int x = 0; x < W; x++)
                p[y * W + x] = q[y * W + x] = Pin(x) - Vector3.up * y * segment - forward * 0.05f * y * s;
            primed = true;
        }
        // Capping dt keeps the acceleration term bounded after a long frame.
        dt = Mathf.Min(dt, 0.033f);

        var gravity = Physics.gravity * 0.55f;
        float t = Time.time;
        for (int y = 1; y < H; y++)
        {
            for (int x = 0; x < W; x++)
            {
                int i = y * W + x;
                // Velocity is displacement per step and is damped by 3.5 percent.
                var velocity = (p[i] - q[i]) * 0.965f;
                var accel = gravity;
                // Rises from 0 at the pinned row to 1 at the hem, so forces act mostly on the
                // lower cloth.
                float freeFormTaper = y / (float)(H - 1);
                // Aperiodic cloth settle plus a low, tapered breeze.
                accel += new Vector3(Mathf.PerlinNoise(seed + x * 0.3f, t * 0.7f) - 0.5f,
                                     Mathf.PerlinNoise(seed + y * 0.2f, t * 0.6f) - 0.3f,
                                     Mathf.PerlinNoise(seed + x * 0.4f + y * 0.1f, t * 0.8f) - 0.5f) * 6f * freeFormTaper;
                if (Mode == CloakMode.Billow)
                {
                    // (x - 4) is negative on one half and positive on the other, spreading the two
                    // halves apart along right.
                    accel += (-forward * 7f + Vector3.up * 9f + right * (x - 4f) * 1.6f) * freeFormTaper;
                }
                else if (Mode == CloakMode.Guard)
                {
                    var dir = Focus - p[i];
                    // The squared taper puts the pull toward Focus mostly on the lowest rows.
                    accel += (dir.normalized * 26f + Vector3.up * 8f) * freeFormTaper * freeFormTaper;
                }
                else if (Mode == CloakMode.Strike)
                {
                    // Only the side edges and the hem reach toward Focus.
                    if (x is 0 or 8 || y == H - 1)
                    {
                        var dir = Focus - p[i];
                        accel += dir.normalized * 48f * freeFormTaper;
                    }
                }
                q[i] = p[i]; p[i] += velocity + accel * dt * dt;
            }
        }
        // Pins follow the torso every frame.
        for (int x = 0; x < W; x++) { p[x] = Pin(x); q[x] = p[x]; }

        // Position-based distance constraints + body collision, a few iterations.
        float vertical = segment, horizontal = 0.54f * s / (W - 1);
        // The capsule runs from 0.6 below the wearer's position to 0.2 above the torso.
        var wearer = self.Position;
        var bodyTop = torso.position + Vector3.up * 0.2f * s;
        float radius = 0.27f * s;
        for (int iter = 0; iter < 3; iter++)
        {
            for (int y = 0; y < H; y++) for (int x = 0; x < W; x++)
            {
                int i = y * W + x;
                // Horizontal rest lengths widen by 6 percent per row, flaring the cloak. When a
                // constraint involves row 0, only the lower point moves.
                if (x < W - 1) Solve(i, i + 1, horizontal * (1f + y * 0.06f), y == 0);
                if (y < H - 1) Solve(i, i + W, vertical, y == 0);
                // A capsule keeps the cloth off the wearer's body.
                if (y > 0)
                {
                    var pa = Closest(wearer - Vector3.up * 0.6f * s, bodyTop, p[i]); var push = p[i] - pa; float dist = push.magnitude;
                    // A node inside the capsule is pushed out to exactly the radius.
                    if (dist < radius && dist > 1e-5f) p[i] = pa + push / dist * radius;
                    // The lowest three rows cast down from 0.3 above themselves; hits on unit
                    // colliders are ignored, and nodes are kept 0.02 above the ground.
                    if (y >= H - 3 && Physics.Raycast(p[i] + Vector3.up * 0.3f, Vector3.down, out var hit, 0.35f,
                        ~0, QueryTriggerInteraction.Ignore) && World.Get(hit.collider) == null && p[i].y < hit.point.y + 0.02f)
                    { p[i].y = hit.point.y + 0.02f; }
                }
            }
        }

        // Mesh vertices are stored relative to the first pin.
        var origin = p[0];
        Root.transform.position = origin;
        for (int i = 0; i < W * H; i++) { verts[i] = p[i] - origin; verts[i + W * H] = p[i] - origin; }
        mesh.vertices = verts;
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        StepSkin();
    }

    /// <summary>
    /// Restores the rest length by moving both points halfway, or only b when a is pinned. Example:
    /// at rest 1 and length 1.2, c is 1/6, and each point moves 0.1.
    /// </summary>
    private void Solve(int a, int b, float rest, bool pinnedA)
    {
        var d = p[b] - p[a]; float m = d.magnitude; if (m < 1e-6f) return;
        float c = (m - rest) / m;
        if (pinnedA) { p[b] -= d * c; return; }
        p[a] += d * c * 0.5f; p[b] -= d * c * 0.5f;
    }

    /// <summary>
    /// Returns the point on segment a to b closest to x; the floor on the divisor guards against a
    /// zero-length segment.
    /// </summary>
    private static Vector3 Closest(Vector3 a, Vector3 b, Vector3 x)
    {
        var ab = b - a; float t = Mathf.Clamp01(Vector3.Dot(x - a, ab) / Mathf.Max(1e-6f, ab.sqrMagnitude));
        return a + ab * t;
    }

    /// <summary>
    /// The middle node of the bottom row (W / 2 is 4).
    /// </summary>
    internal Vector3 Hem => p[(H - 1) * W + W / 2];

    internal void Destroy()
    {
        if (mesh) Object.Destroy(mesh);
        if (Root) Object.Destroy(Root);
        if (skin) Object.Destroy(skin);
        if (skinRoot) Object.Destroy(skinRoot);
    }
}
