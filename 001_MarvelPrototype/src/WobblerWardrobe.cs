/*
 * Replaces a unit's own mesh and skinned renderers with recolourable wardrobe copies, and hangs
 * per-form garment meshes on fifteen anchor transforms parented to the rig's carrier bodies.
 * Capture attaches the component and records which renderers to hide. The first Use builds the
 * anchors and views, then creates and caches the garments of each form requested. Every LateUpdate
 * refreshes the deformed surface, refits anchors and accessories while the costume settles, moves
 * the eyes, then Tint and Apply push colours, visibility and transforms. Any failure destroys the
 * component, and OnDestroy removes what it created and restores the originals' enabled flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MarvelPrototype
{
    /// <summary>
    /// The high execution order makes Unity run this component's LateUpdate after scripts with
    /// lower order, so it reads the poses they set this frame.
    /// </summary>
    [DefaultExecutionOrder(900)]
    public sealed class WobblerWardrobe : MonoBehaviour
    {
        /// <summary>
        /// Pairs one captured renderer with the replacement renderer drawn in its place; Colors
        /// holds that view's own material per submesh slot, and the eye fields cache the
        /// head-relative pose that UpdateEyes captures.
        /// </summary>
        sealed class NativeView
        {
            internal Renderer Original;
            internal Renderer View;
            internal Material[] Colors;
            /// <summary>
            /// Eye views are skipped by Tint and may be hidden by Apply; Surface views take their
            /// mesh from the deformed surface shell; EyeReady records that the head-relative pose
            /// has been captured once.
            /// </summary>
            internal bool Eye, Surface, EyeReady;
            internal Vector3 EyePosition, EyeScale, SourcePosition, SourceScale;
            internal Quaternion EyeRotation, SourceRotation;
            /// <summary>
            /// Maps a change in the source eye's local position, expressed in its parent's space,
            /// into head space.
            /// </summary>
            internal Matrix4x4 EyeToHead;
            internal Mesh EyeMesh;
            internal MaterialPropertyBlock Block = new MaterialPropertyBlock();
        }
        /// <summary>
        /// One instantiated costume part of one form; Template keeps the asset's undeformed
        /// vertices so FitAccessories rebuilds from them on every pass instead of compounding
        /// earlier edits to Mesh.
        /// </summary>
        sealed class Garment
        {
            internal WobblerForm Form;
            internal GameObject Root;
            internal WobblerGarment Asset;
            internal Mesh Mesh;
            internal Vector3[] Template;
            internal MeshRenderer Renderer;
            internal MaterialPropertyBlock Block = new MaterialPropertyBlock();
        }
        readonly List<NativeView> views = new List<NativeView>();
        readonly Dictionary<WobblerForm, List<Garment>> garments = new Dictionary<WobblerForm, List<Garment>>();
        /// <summary>
        /// Materials created here; OnDestroy destroys them.
        /// </summary>
        readonly List<Material> owned = new List<Material>();
        /// <summary>
        /// Extra renderers registered through Replace; Apply disables them on every call.
        /// </summary>
        readonly List<Renderer> replaced = new List<Renderer>();
        /// <summary>
        /// Sockets indexed 0 to 14; EquipmentSocket maps the rig's Hip, Torso and Head bodies to 0,
        /// 1 and 2, the two hands to 5 and 8, and the two feet to 11 and 14.
        /// </summary>
        readonly Transform[] anchors = new Transform[15];
        /// <summary>
        /// Per-socket scale ratios against reference sizes; they start at one and are clamped to
        /// 0.3 to 2.5 once measured.
        /// </summary>
        readonly Vector3[] fits = new Vector3[15];
        /// <summary>
        /// Anchor rotation relative to its carrier body at build time, used when the surface
        /// supplies no frame.
        /// </summary>
        readonly Quaternion[] localFrame = new Quaternion[15];
        UnitRef unit;
        NativeHeroRig rig;
        WobblerForm form, previousForm;
        Renderer[] originals;
        bool[] originalState;
        NativeWardrobeSurface surface;
        Vector3 rootScale;
        Color skinColor;
        Material[] busterPalette;
        float baseSize, amount, eyePower, hulkElapsed = 2.85f;
        /// <summary>
        /// Count of completed LateUpdate passes; it gates hand calibration, fit measurement,
        /// accessory fitting, eye capture and garment visibility.
        /// </summary>
        int settled;
        bool built, disposed, lethal;
        /// <summary>
        /// When set, OverlayPalette replaces every garment palette and OverlayBody may rewrite each
        /// body colour, which also forces the glossy finish.
        /// </summary>
        internal Material[] OverlayPalette;
        internal Func<WobblerForm, int, Color, Color> OverlayBody;
        /// <summary>
        /// Returns the unit's existing wardrobe if it has one; otherwise adds the component and
        /// snapshots the mesh and skinned renderers that are not forced off, not weapon-like and
        /// not prefixed Marvel_, together with their enabled flags so OnDestroy can restore them.
        /// </summary>
        internal static WobblerWardrobe Capture(UnitRef u)
        {
            NativeEquipmentVisibility.Attach(u);
            if (u.Art) return u.Art;
            var a = u.Unit.gameObject.AddComponent<WobblerWardrobe>();
            a.unit = u; a.baseSize = u.Scale; a.rootScale = u.Unit.transform.lossyScale;
            // The Marvel_ prefix filter keeps objects named that way by this component, such as
            // views, garments and anchors, out of the captured set.
            a.originals = u.Unit.GetComponentsInChildren<Renderer>(true).Where(r => (r is MeshRenderer || r is SkinnedMeshRenderer) && !r.forceRenderingOff && !IsWeapon(r) && !r.name.StartsWith("Marvel_")).ToArray();
            a.originalState = a.originals.Select(r => r.enabled).ToArray();
            u.Art = a;
            return a;
        }
        /// <summary>
        /// Walks from the renderer through every ancestor up to the scene root, matching lowercase
        /// name fragments; the component test is skipped whenever the type lookup yields null.
        /// </summary>
        static bool IsWeapon(Renderer r)
        {
            for (var t = r.transform; t; t = t.parent)
            {
                var n = t.name.ToLowerInvariant();
                if (n.Contains("weapon") || n.Contains("boxing") || n.Contains("healthbar") || n.Contains("health_bar") || n.Contains("canvas")) return true;
                var collisionWeapon = R.Type("CollisionWeapon");
                if (collisionWeapon != null && t.GetComponent(collisionWeapon)) return true;
            }
            return false;
        }
        /// <summary>
        /// Walks ancestors up to, but not including, the unit root. Because &amp;&amp; binds
        /// tighter than ||, any name containing pupil qualifies, while eye counts only without
        /// hawkeye or eyebrow; a name like Hawkeye_Pupil still matches through pupil.
        /// </summary>
        bool NativeEye(Renderer r)
        {
            for (var t = r.transform; t && t != unit.Unit.transform; t = t.parent)
            {
                var n = t.name.ToLowerInvariant();
                if (n.Contains("pupil") || n.Contains("eye") && !n.Contains("hawkeye") && !n.Contains("eyebrow")) return true;
            }
            // Fallback: every material slot must be non-null and named eye or pupil, and a
            // renderer with no materials is never an eye.
            return r.sharedMaterials.Length > 0 && r.sharedMaterials.All(m => m && (m.name.ToLowerInvariant().Contains("eye") || m.name.ToLowerInvariant().Contains("pupil")));
        }
        /// <summary>
        /// Null and duplicate renderers are ignored.
        /// </summary>
        internal void Replace(Renderer r) { if (r && !replaced.Contains(r)) replaced.Add(r); }
        /// <summary>
        /// The first call builds; if Build throws, the component destroys itself, so OnDestroy
        /// cleans up partial work, and the exception is rethrown.
        /// </summary>
        internal void Use(WobblerForm value, float blend = 1f)
        {
            if (disposed) return;
            if (!built) try { Build(); } catch { Destroy(this); throw; }
            // previousForm changes only when the form does, so repeated calls with the same form
            // keep the earlier form available for cross-fades.
            if (value != form) previousForm = form;
            form = value; amount = WobblerArtRules.Clamp(blend);
            // Garments are created once per form and cached; switching back to a form reuses its
            // parts.
            if (!garments.ContainsKey(value))
            {
                var parts = new List<Garment>();
                foreach (var g in WobblerCostumes.For(value))
                {
                    // Parts that the shell surface already represents are not created.
                    if (NativeCostumeRules.ReplacedBySurface(g.Name, g.Child)) continue;
                    var root = new GameObject("Marvel_Wardrobe_" + value + "_" + g.Name);
                    root.transform.SetParent(transform, false);
                    // A mesh copy lets fitting rewrite vertices without touching the shared asset;
                    // Template still comes from the asset's mesh.
                    var mesh = Instantiate(g.Mesh);
                    root.AddComponent<MeshFilter>().sharedMesh = mesh;
                    var renderer = root.AddComponent<MeshRenderer>();
                    // Palette precedence: overlay first, then the Hulkbuster palette for that
                    // form, then the shared costume palette.
                    renderer.sharedMaterials = OverlayPalette ?? (value == WobblerForm.Hulkbuster ? BusterPalette() : WobblerCostumes.Palette);
                    parts.Add(new Garment { Form = value, Root = root, Asset = g, Mesh = mesh, Template = g.Mesh.vertices, Renderer = renderer });
                }
                garments.Add(value, parts);
                // From the second settled pass on, anchors have measured fits, so new parts are
                // fitted immediately rather than relying only on LateUpdate's fitting window of
                // passes 1 to 3.
                if (settled >= 2) FitAccessories(parts);
            }
            Tint(); Apply();
        }
        /// <summary>
        /// Lazily clones the shared palette once, recolours slots 0, 14 and 6 and lowers gloss; the
        /// clones go into owned for destruction.
        /// </summary>
        Material[] BusterPalette()
        {
            if (busterPalette != null) return busterPalette;
            busterPalette = new Material[WobblerCostumes.Palette.Length];
            for (var i = 0; i < busterPalette.Length; i++)
            {
                var m = new Material(WobblerCostumes.Palette[i]); owned.Add(m); busterPalette[i] = m;
                if (i == 0) m.color = new Color32(159, 28, 32, 255);
                if (i == 14) m.color = new Color32(94, 26, 29, 255);
                if (i == 6) m.color = new Color32(197, 149, 63, 255);
                if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", i == 6 || i == 11 ? .24f : .16f);
                if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.1f);
            }
            return busterPalette;
        }
        /// <summary>
        /// While the smoothed value stays at or below .01 the form is Hulk at full blend; above it
        /// the form is Hulkbuster with the smoothed value as blend, so the armour grows in as that
        /// value rises.
        /// </summary>
        internal void HulkTransform(float elapsed)
        {
            hulkElapsed = elapsed;
            var g = HulkRules.Smooth(elapsed, 0.75f, 1.55f);
            Use(g > .01f ? WobblerForm.Hulkbuster : WobblerForm.Hulk, g > .01f ? g : 1f);
        }
        internal void HulkCorpse(float progress) { Use(WobblerForm.BannerTorn, HulkRules.Saturate(progress)); }
        internal WobblerForm Form { get { return form; } }
        internal bool Built { get { return built; } }
        /// <summary>
        /// Reassigns the materials of every cached garment; a null palette falls back to the same
        /// defaults Use applies.
        /// </summary>
        internal void SetOverlay(Material[] palette, Func<WobblerForm, int, Color, Color> body)
        {
            OverlayPalette = palette; OverlayBody = body;
            foreach (var parts in garments.Values)
                foreach (var g in parts)
                    if (g.Renderer) g.Renderer.sharedMaterials = palette ?? (g.Form == WobblerForm.Hulkbuster ? BusterPalette() : WobblerCostumes.Palette);
            // Before Build there are no views to tint.
            if (built) Tint();
        }
        /// <summary>
        /// Empty until Build has resolved the surface.
        /// </summary>
        internal IEnumerable<NativeWardrobeSurface.Sample> SurfaceSamples { get { return surface == null ? Enumerable.Empty<NativeWardrobeSurface.Sample>() : surface.Samples; } }
        /// <summary>
        /// Linear search over the views; returns null when no shell view was made from that
        /// sample's source.
        /// </summary>
        internal Renderer SurfaceRenderer(NativeWardrobeSurface.Sample s) { foreach (var v in views) if (v.Surface && v.Original == s.Source) return v.View; return null; }
        /// <summary>
        /// Resolves the team colour on each call, then colours every material slot of every non-eye
        /// view. Surface views use the slot index as colour role, while other views use role 2 for
        /// all their slots.
        /// </summary>
        void Tint()
        {
            var team = R.Get(unit.Unit, "Team"); var tc = NativeSkinRules.TeamColor(team == null ? null : team.ToString(), unit.Team); skinColor = new Color(tc.X, tc.Y, tc.Z);
            foreach (var v in views)
            {
                if (v.Eye) continue;
                for (var i = 0; i < v.Colors.Length; i++)
                {
                    if (!v.Colors[i]) continue;
                    var c = BodyColor(form, v.Surface ? i : 2);
                    // For these forms a surface slot cross-fades from the previous form's colour.
                    // Hulk and BannerTorn fade uniformly by amount; the others fade by region,
                    // e.g. amount .5 gives region 1 a factor of 1 and region 2 about .83.
                    if (v.Surface && (form == WobblerForm.Hulk || form == WobblerForm.BannerTorn || form == WobblerForm.IronSpider || form == WobblerForm.IronMan || form == WobblerForm.Hulkbuster))
                    {
                        var p = form == WobblerForm.Hulk || form == WobblerForm.BannerTorn ? amount : Reveal(NativeCostumeRules.Region(i), amount);
                        c = Color.Lerp(BodyColor(previousForm, i), c, p);
                    }
                    var gloss = form == WobblerForm.Venom;
                    if (OverlayBody != null) { c = OverlayBody(form, v.Surface ? i : 2, c); gloss = true; }
                    v.Colors[i].color = c;
                    if (v.Colors[i].HasProperty("_Glossiness")) v.Colors[i].SetFloat("_Glossiness", gloss ? .8f : .055f);
                    if (v.Colors[i].HasProperty("_Metallic")) v.Colors[i].SetFloat("_Metallic", form == WobblerForm.IronSpider || form == WobblerForm.IronMan || form == WobblerForm.Hulkbuster ? .24f : .02f);
                    // Sets both the material colour and the per-submesh property block so the
                    // colour shows whichever one the shader reads.
                    v.Block.SetColor("_Color", c); v.View.SetPropertyBlock(v.Block, i);
                }
            }
        }
        /// <summary>
        /// Skin roles take the team colour; other roles take the costume colour for that form and
        /// role.
        /// </summary>
        Color BodyColor(WobblerForm value, int role)
        {
            return NativeSkinRules.Skin(value, role) ? skinColor : WobblerCostumes.Color(NativeCostumeRules.Color(value, role));
        }
        /// <summary>
        /// Copies form and eye state from a built source at full blend; an unbuilt or missing
        /// source falls back to Loki.
        /// </summary>
        internal void CopyFrom(UnitRef source)
        {
            if (source != null && source.Art && source.Art.built) { Use(source.Art.form); Eyes(source.Art.lethal, source.Art.eyePower); }
            else Use(WobblerForm.Loki);
        }
        /// <summary>
        /// Null before Build and for indices outside 0 to 14.
        /// </summary>
        internal Transform Socket(int index) { return built && index >= 0 && index < 15 ? anchors[index] : null; }
        /// <summary>
        /// Walks from the renderer up to the unit root, and the first ancestor that matches
        /// decides. Waldo names give 1, view bones and names starting with M_ map by name, rig
        /// bodies give fixed sockets, and any other unit body or no match falls back to the nearest
        /// anchor.
        /// </summary>
        internal int EquipmentSocket(Renderer renderer)
        {
            if (!built || !renderer) throw new InvalidOperationException("Native wardrobe must be built before copying equipment.");
            for (var t = renderer.transform; t && t != unit.Unit.transform; t = t.parent)
            {
                if (t.name.StartsWith("Waldo_") || t.name.StartsWith("Marvel_IronSpider_Waldo")) return 1;
                if (t.name.Contains("_ViewBone_") || t.name.StartsWith("M_")) return NativeCostumeRules.Bone(t.name);
                var r = t.GetComponent<Rigidbody>();
                if (r && unit.Bodies.Contains(r))
                {
                    if (r == rig.Left) return 5; if (r == rig.Right) return 8;
                    if (r == rig.Head) return 2; if (r == rig.Torso) return 1; if (r == rig.Hip) return 0;
                    if (r == rig.FootL) return 11; if (r == rig.FootR) return 14;
                    return NearestSocket(renderer.transform.position);
                }
            }
            return NearestSocket(renderer.transform.position);
        }
        /// <summary>
        /// OrderBy is stable, so ties go to the lowest index.
        /// </summary>
        int NearestSocket(Vector3 p) { return Enumerable.Range(0, 15).OrderBy(i => (anchors[i].position - p).sqrMagnitude).First(); }
        /// <summary>
        /// Power is clamped to 0 to 2; Apply scales eye and lens emission by it.
        /// </summary>
        internal void Eyes(bool red, float power = 0f) { lethal = red; eyePower = Mathf.Clamp(power, 0f, 2f); }
        internal Vector3 Wrist(bool left) { return left ? rig.WristL.Point : rig.WristR.Point; }
        internal Transform Grip(bool left) { return left ? rig.WristL.Marker : rig.WristR.Marker; }
        internal Vector3 Fit(int slot) { return fits[slot]; }
        /// <summary>
        /// Scales the local offset by the socket's fit and the unit's size, then rotates it into
        /// the anchor frame; e.g. fit x 1.2, local (0.1,0,0), size 1 gives .12 along the anchor's
        /// right axis. Before Build it returns the unit position.
        /// </summary>
        internal Vector3 SurfacePoint(int slot, Vector3 local) { var t = Socket(slot); return t ? t.position + t.rotation * Vector3.Scale(local, fits[slot]) * baseSize * Growth : unit.Position; }
        Rigidbody Carrier(int i) { return NativeWardrobeSurface.Carrier(unit, rig, i); }
        /// <summary>
        /// Order matters: the rig and surface are resolved and refreshed before anchors are placed
        /// on carriers, and anchors exist before views. A missing carrier or an absence of shell
        /// views throws, which Use turns into self-destruction.
        /// </summary>
        void Build()
        {
            WobblerCostumes.Ensure();
            rig = NativeHeroRig.For(unit);
            surface = NativeWardrobeSurface.For(unit);
            baseSize = unit.Scale;
            // Falls back to world forward when the unit's forward is almost zero, since
            // LookRotation needs a non-zero direction.
            var rotation = Quaternion.LookRotation(unit.Forward.sqrMagnitude > .01f ? unit.Forward : Vector3.forward);
            surface.Refresh();
            for (var i = 0; i < 15; i++)
            {
                var c = Carrier(i);
                if (!c) throw new InvalidOperationException("Native costume carrier missing: " + i);
                var t = new GameObject("Marvel_Wobbler_Anchor_" + i).transform;
                t.SetParent(c.transform, false); t.position = c.worldCenterOfMass; t.rotation = rotation;
                // Storing the rotation relative to the carrier lets FitNativeSurface keep the
                // anchor turning with its body.
                anchors[i] = t; localFrame[i] = Quaternion.Inverse(c.rotation) * rotation; fits[i] = Vector3.one;
            }
            // Renderers in LOD levels 1 and above are collected and skipped, so only the most
            // detailed level gets a view.
            var nearFakeRendererLod = new HashSet<Renderer>();
            foreach (var group in unit.Unit.GetComponentsInChildren<LODGroup>(true))
            {
                var lods = group.GetLODs();
                for (var i = 1; i < lods.Length; i++) foreach (var r in lods[i].renderers) if (r) nearFakeRendererLod.Add(r);
            }
            foreach (var original in originals)
            {
                // Destroyed, inactive and lower-LOD renderers get no view and stay in originals,
                // so Apply still hides them.
                if (!original || !original.gameObject.activeInHierarchy || nearFakeRendererLod.Contains(original)) continue;
                var skinned = original as SkinnedMeshRenderer;
                var mesh = original.GetComponent<MeshFilter>();
                if (skinned && !skinned.sharedMesh) continue;
                if (!skinned && (!mesh || !mesh.sharedMesh)) continue;
                var eye = NativeEye(original);
                var deformed = surface.Find(original);
                // Eyes are never replaced by the shell, even when the surface has a sample for
                // them.
                bool replacedByShell = deformed != null && !eye;
                var root = new GameObject("Marvel_NativeWobbler_" + original.name);
                root.layer = original.gameObject.layer;
                // Parenting under the original keeps the view following the original's transform
                // while the original renderer is disabled.
                root.transform.SetParent(original.transform, false);
                Renderer view;
                if (replacedByShell)
                {
                    root.AddComponent<MeshFilter>().sharedMesh = deformed.Build(root.transform);
                    view = root.AddComponent<MeshRenderer>();
                }
                else if (skinned && eye)
                {
                    // Skinned eyes are baked into a static mesh so UpdateEyes can move them
                    // independently of the skin and rebake them while settling.
                    var meshCopy = new Mesh { name = "Marvel_Native_Eye" };
                    skinned.BakeMesh(meshCopy);
                    root.AddComponent<MeshFilter>().sharedMesh = meshCopy;
                    view = root.AddComponent<MeshRenderer>();
                }
                else if (skinned)
                {
                    // Other skinned views reuse the original's mesh and bones, so they deform with
                    // the same skeleton.
                    var copy = root.AddComponent<SkinnedMeshRenderer>();
                    copy.sharedMesh = skinned.sharedMesh; copy.bones = skinned.bones; copy.rootBone = skinned.rootBone;
                    copy.updateWhenOffscreen = true; copy.quality = skinned.quality; view = copy;
                }
                else
                {
                    root.AddComponent<MeshFilter>().sharedMesh = mesh.sharedMesh; view = root.AddComponent<MeshRenderer>();
                }
                // Shell views get fifteen slots, one per colour role, while other views mirror the
                // original's slot count. Each slot gets its own material: eyes clone the original
                // and keep its texture, everything else clones palette slot 4 without texture, as
                // does a null eye slot.
                var materials = (replacedByShell ? Enumerable.Repeat(WobblerCostumes.Palette[4], 15).ToArray() : original.sharedMaterials).Select(m =>
                {
                    var palette = eye && m ? new Material(m) : new Material(WobblerCostumes.Palette[4]); owned.Add(palette);
                    if (!eye) palette.mainTexture = null;
                    WobblerCostumes.Soften(palette);
                    return palette;
                }).ToArray();
                view.sharedMaterials = materials; view.shadowCastingMode = original.shadowCastingMode; view.receiveShadows = original.receiveShadows;
                // EyeMesh is set only for baked skinned eyes, the only meshes UpdateEyes rebakes.
                views.Add(new NativeView { Original = original, View = view, Colors = materials, Eye = eye, Surface = replacedByShell, EyeMesh = eye && skinned ? view.GetComponent<MeshFilter>().sharedMesh : null });
            }
            if (!views.Any(v => v.Surface)) throw new InvalidOperationException("No native body surface available; original body retained.");
            // built is set first so FitNativeSurface places the anchors once before the first
            // LateUpdate.
            built = true; FitNativeSurface();
            Launcher.LogInfo("Native weighted wardrobe unit=" + unit.Id + ", native surfaces=" + views.Count(v => v.Surface) + ", native eye views=" + views.Count(v => v.Eye) + "; original skin weights / team skin / anatomical grips");
        }
        /// <summary>
        /// For each socket the frame comes from the surface when it has one, otherwise from the
        /// carrier's rotation and the stored local frame. Surface bounds then move the point to
        /// their centre in that frame.
        /// </summary>
        void FitNativeSurface()
        {
            var scale = baseSize * Growth;
            for (var i = 0; i < 15; i++)
            {
                var body = Carrier(i);
                var frame = body.rotation * localFrame[i];
                Quaternion surfaceFrame;
                if (surface.Frame(i, out surfaceFrame)) frame = surfaceFrame;
                var point = body.worldCenterOfMass;
                Bounds b;
                if (surface.Bounds(i, point, frame, scale, out b))
                {
                    // Reference sizes per socket; the measured bounds are divided by them to get
                    // the fit ratios.
                    var natural = i == 2 ? new Vector3(.476f, .470f, .446f) : i == 1 ? new Vector3(.598f, .710f, .356f) : (i == 5 || i == 8) ? new Vector3(.186f, .186f, .168f) : i == 0 ? new Vector3(.448f, .250f, .324f) : new Vector3(.258f, .340f, .256f);
                    // Fits are measured only in the first four passes, then frozen. Example: head
                    // bounds .571 wide over .476 gives 1.2; feet keep y at 1.
                    if (settled < 4) fits[i] = new Vector3(Mathf.Clamp(b.size.x / natural.x, .3f, 2.5f), i == 11 || i == 14 ? 1f : Mathf.Clamp(b.size.y / natural.y, .3f, 2.5f), Mathf.Clamp(b.size.z / natural.z, .3f, 2.5f));
                    // Head and torso centres get a small vertical nudge scaled by their height
                    // fit.
                    var m = b.center; m.y += (i == 2 ? -.035f : i == 1 ? .035f : 0f) * fits[i].y;
                    point += frame * m * scale;
                }
                // Hand and foot sockets snap to the rig's wrist and ankle points whatever the
                // bounds gave.
                if (i == 5) point = rig.WristL.Point;
                if (i == 8) point = rig.WristR.Point;
                if (i == 11) point = rig.AnkleL.Point;
                if (i == 14) point = rig.AnkleR.Point;
                anchors[i].position = point; anchors[i].rotation = frame;
            }
        }
        /// <summary>
        /// Reshapes each part's mesh against the body surface in anchor-local, size-normalised
        /// space. Only sockets 0 to 2 are processed; listed forms and cloth, cape and armour shells
        /// keep their template shape.
        /// </summary>
        void FitAccessories(List<Garment> parts)
        {
            foreach (var g in parts)
            {
                var asset = g.Asset;
                if (g.Form == WobblerForm.IronSpider || g.Form == WobblerForm.Hulkbuster || asset.Name.Contains("Cape") || asset.Bone > 2 || asset.Name.Contains("ArmorShell") || asset.Name.StartsWith("RippingCloth") || asset.Name.StartsWith("TornCloth")) continue;
                var anchor = anchors[asset.Bone];
                var toAnchor = Quaternion.Inverse(anchor.rotation);
                var scale = baseSize * Growth;
                var deformed = new List<Vector3[]>();
                foreach (var b in surface.Samples)
                {
                    if (b.BaseWorld == null) continue;
                    for (var t = 0; t < b.Triangles.Length; t += 3)
                    {
                        int i = b.Triangles[t], j = b.Triangles[t + 1], k = b.Triangles[t + 2];
                        // Keeps a triangle when at least two of its three vertices belong to the
                        // part's socket; roles (2,2,5) pass for socket 2.
                        if ((b.Roles[i] == asset.Bone ? 1 : 0) + (b.Roles[j] == asset.Bone ? 1 : 0) + (b.Roles[k] == asset.Bone ? 1 : 0) < 2) continue;
                        deformed.Add(new[] { toAnchor * (b.BaseWorld[i] - anchor.position) / scale, toAnchor * (b.BaseWorld[j] - anchor.position) / scale, toAnchor * (b.BaseWorld[k] - anchor.position) / scale });
                    }
                }
                // Rebuilding from Template each pass keeps repeated fitting from drifting.
                var v = (Vector3[])g.Template.Clone();
                var fit = fits[asset.Bone];
                bool headCover = asset.Bone == 2 && (asset.Name.Contains("Hair") || asset.Name == "Helmet" || asset.Name.Contains("HelmetShell"));
                Vector3 center = new Vector3(0, .035f * fit.y, 0);
                Vector3 horn = Vector3.zero;
                if (asset.Name.Contains("Horn"))
                {
                    // The horn root is the mean of the vertices within .045 of the lowest one, in
                    // fitted space; the lowest vertex always qualifies.
                    var bottom = v.Min(p => p.y); var source = v.Where(p => p.y < bottom + .045f).ToArray(); var root = Vector3.Scale(source.Aggregate(Vector3.zero, (s, p) => s + p) / source.Length, fit);
                    float hit; var direction = (root - center).normalized;
                    // The whole horn is shifted so its root lands .012 beyond the farthest surface
                    // hit along the ray from the head centre.
                    if (RayDepth(deformed, center, direction, out hit)) horn = center + direction * (hit + .012f) - root;
                }
                for (var p = 0; p < v.Length; p++)
                {
                    var result = Vector3.Scale(v[p], fit);
                    if (asset.Name.Contains("Horn"))
                    {
                        result += horn; v[p] = new Vector3(result.x / fit.x, result.y / fit.y, result.z / fit.z);
                        continue;
                    }
                    if (headCover)
                    {
                        // Vertices below -.17 of the fitted height are left as they are.
                        if (result.y < -.17f * fit.y) continue;
                        float hitDepth; var direction = (result - center).normalized;
                        if (RayDepth(deformed, center, direction, out hitDepth))
                        {
                            // Head covers are projected onto the farthest surface hit along the
                            // ray from the head centre, plus a shell offset.
                            result = center + direction * (hitDepth + NativeSkinRules.ShellOffset(P(v[p]), P(fit), asset.Name.Contains("Hair")));
                            v[p] = new Vector3(result.x / fit.x, result.y / fit.y, result.z / fit.z);
                        }
                        continue;
                    }
                    // Vertices near the z = 0 plane are left unchanged.
                    if (Mathf.Abs(result.z) < .055f) continue;
                    bool positive = result.z > 0; bool any = false; float start = 0;
                    foreach (var t in deformed)
                    {
                        float depth;
                        if (!NativeCostumeRules.Depth(P(result), P(t[0]), P(t[1]), P(t[2]), out depth)) continue;
                        // Front vertices take the largest depth found and back vertices the
                        // smallest.
                        if (!any || (positive ? depth > start : depth < start)) { start = depth; any = true; }
                    }
                    if (!any) continue;
                    result.z = start + (positive ? 1 : -1) * NativeSkinRules.AccessoryOffset(asset.Name);
                    // Stored coordinates are divided back by fit because Apply scales the garment
                    // by fit again.
                    v[p] = new Vector3(result.x / fit.x, result.y / fit.y, result.z / fit.z);
                }
                g.Mesh.vertices = v; g.Mesh.RecalculateNormals(); g.Mesh.RecalculateBounds();
            }
        }
        /// <summary>
        /// Keeps the largest hit distance among all triangles, and since distance starts at 0,
        /// negative hits are never taken; returns false when nothing is hit.
        /// </summary>
        static bool RayDepth(List<Vector3[]> triangles, Vector3 origin, Vector3 direction, out float distance)
        {
            distance = 0; bool hit = false;
            foreach (var t in triangles)
            {
                float d;
                if (NativeSkinRules.Ray(P(origin), P(direction), P(t[0]), P(t[1]), P(t[2]), out d) && d >= distance) { distance = d; hit = true; }
            }
            return hit;
        }
        static RigPoint P(Vector3 p) { return new RigPoint(p.x, p.y, p.z); }
        /// <summary>
        /// Current x scale relative to the capture-time scale, clamped to .25 to 12; e.g. a root
        /// captured at .5 and now at 1 gives 2. Only the x axis is used.
        /// </summary>
        float Growth { get { return Mathf.Clamp(Mathf.Abs(unit.Unit.transform.lossyScale.x) / Mathf.Max(.001f, Mathf.Abs(rootScale.x)), .25f, 12f); } }
        void LateUpdate()
        {
            // Skips the pass before Build and after the unit object is gone.
            if (!built || disposed || unit == null || !unit.Unit) return;
            try
            {
                // The surface gets the current form before refreshing, so anchors and fits read
                // this frame's shape.
                surface.SetForm(form, amount);
                surface.Refresh();
                if (settled < 4)
                {
                    Vector3 palm;
                    if (surface.Palm(unit, rig.Left, true, out palm)) rig.WristL.CalibrateHand(palm);
                    if (surface.Palm(unit, rig.Right, false, out palm)) rig.WristR.CalibrateHand(palm);
                }
                FitNativeSurface();
                // Accessories are refitted only in passes 1 to 3, while fits are still being
                // measured.
                if (settled >= 1 && settled <= 3) foreach (var parts in garments.Values) FitAccessories(parts);
                if (settled == 2)
                {
                    Launcher.LogInfo("Settled native costume unit=" + unit.Id + ", head=" + anchors[2].position + ", head fit=" + fits[2] + ", torso fit=" + fits[1] + ", rendered palm L=" + rig.WristL.Point + ", R=" + rig.WristR.Point + ", anatomy=" + string.Join(",", Enumerable.Range(0, 15).Select(i => i + ":" + surface.Samples.Sum(s => s.Roles.Count(r => r == i))).ToArray()));
                }
                // settled advances before Display, Tint and Apply, so garments can show from the
                // first pass onward.
                UpdateEyes(); settled++; surface.Display(form, amount); Tint(); Apply();
            }
            catch (Exception e)
            {
                Launcher.WarnOnce("live_costume_" + unit.Id, "Native costume refresh failed; restoring original renderers: " + e.Message);
                // Destroying the component runs OnDestroy, which restores the original renderers;
                // the warning is keyed per unit.
                Destroy(this);
            }
        }
        /// <summary>
        /// Until the eye is captured and for the first three passes, it is reparented to the head
        /// with its world pose kept and its head-relative pose and baseline source values are
        /// recorded. Afterwards the eye follows the source's changes relative to that baseline,
        /// scaled about the head point by bulk.
        /// </summary>
        void UpdateEyes()
        {
            foreach (var v in views) if (v.Eye && v.View && v.Original)
            {
                var source = v.Original.transform; var eye = v.View.transform; var head = rig.Head.transform;
                if (!v.EyeReady || settled < 3) { eye.SetParent(head, true); v.EyePosition = head.InverseTransformPoint(source.position); v.EyeRotation = Quaternion.Inverse(head.rotation) * source.rotation; var s = source.lossyScale; var hs = head.lossyScale; v.EyeScale = new Vector3(s.x / Mathf.Max(.001f, Mathf.Abs(hs.x)), s.y / Mathf.Max(.001f, Mathf.Abs(hs.y)), s.z / Mathf.Max(.001f, Mathf.Abs(hs.z))); v.SourcePosition = source.localPosition; v.SourceScale = source.localScale; v.SourceRotation = source.localRotation; v.EyeToHead = head.worldToLocalMatrix * (source.parent ? source.parent.localToWorldMatrix : Matrix4x4.identity); v.EyeReady = true; }
                var bulk = WobblerArtRules.Bulk(form, 2, amount);
                var motion = v.EyeToHead.MultiplyVector(source.localPosition - v.SourcePosition);
                var bulkBase = head.InverseTransformPoint(anchors[2].position + anchors[2].rotation * Vector3.up * .035f * fits[2].y * baseSize * Growth);
                // Scales the eye's offset from the head point by bulk, e.g. 1.2 moves an eye .05
                // away to .06, and adds the source's own motion clamped to .12.
                eye.localPosition = bulkBase + (v.EyePosition - bulkBase) * bulk + Vector3.ClampMagnitude(motion, .12f);
                eye.localRotation = v.EyeRotation * Quaternion.Inverse(v.SourceRotation) * source.localRotation;
                var ls = source.localScale; eye.localScale = Vector3.Scale(v.EyeScale, new Vector3(WobblerArtRules.EyeScale(ls.x, v.SourceScale.x), WobblerArtRules.EyeScale(ls.y, v.SourceScale.y), WobblerArtRules.EyeScale(ls.z, v.SourceScale.z))) * bulk;
                var sr = v.Original as SkinnedMeshRenderer;
                if (sr && v.EyeMesh && settled < 3) sr.BakeMesh(v.EyeMesh);
            }
        }
        /// <summary>
        /// Hides the originals and extra renderers on every call, since something else may
        /// re-enable them. Eye views are hidden for masked forms, for IronMan and Hulkbuster only
        /// once amount passes .82. Eye emission scales with eyePower, so zero power gives black
        /// emission.
        /// </summary>
        void Apply()
        {
            if (!built || disposed || unit == null || !unit.Unit) return;
            foreach (var r in originals) if (r) r.enabled = false;
            foreach (var r in replaced) if (r) r.enabled = false;
            foreach (var v in views) if (v.View) { var replace = WobblerArtRules.Masked(form) && (form != WobblerForm.IronMan && form != WobblerForm.Hulkbuster || amount > .82f); v.View.enabled = !v.Eye || !replace;
                if (v.Eye) foreach (var m in v.Colors) if (m && m.HasProperty("_EmissionColor")) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", (form == WobblerForm.Maestro ? new Color(.46f, .92f, .24f) : new Color(.45f, .83f, 1f)) * eyePower * 2f); }
            }
            var scale = baseSize * Growth;
            foreach (var pair in garments)
                foreach (var g in pair.Value)
                {
                    var asset = g.Asset;
                    if (!g.Root) continue;
                    // The active form shows at progress 1, or staggered by region for the
                    // synchronized armour forms; during a synchronized transition the previous
                    // form's parts fade out as 1 minus Reveal; other forms' parts stay hidden.
                    bool active = pair.Key == form;
                    bool synchronized = form == WobblerForm.IronSpider || form == WobblerForm.IronMan || form == WobblerForm.Hulkbuster;
                    bool retiring = synchronized && pair.Key == previousForm && amount < .999f;
                    float progress = active ? synchronized ? Reveal(asset.Region, amount) : 1 : retiring ? 1 - Reveal(asset.Region, amount) : 0;
                    // Nothing shows before the first settled pass.
                    g.Root.SetActive(progress > .001f && settled > 0);
                    if (!active && !retiring) continue;
                    var anchor = anchors[asset.Bone]; var pose = WobblerArtRules.Bulk(form, asset.Bone, amount);
                    g.Root.transform.position = anchor.position; g.Root.transform.rotation = anchor.rotation;
                    // Bulk widens every socket but stretches height only for the head and hands.
                    var bulk = new Vector3(pose, asset.Bone == 2 || asset.Bone == 5 || asset.Bone == 8 ? pose : 1f, pose);
                    if (pair.Key == WobblerForm.Hulkbuster)
                    {
                        Vector3 armourPosition, armourScale; Quaternion armourRotation;
                        HulkbusterArmourPose.Place(asset, surface, rig, anchors, fits, scale, out armourPosition, out armourRotation, out armourScale);
                        g.Root.transform.position = armourPosition; g.Root.transform.rotation = armourRotation;
                        // The .01 floor keeps the scale from reaching zero while a part grows in.
                        WorldScale(g.Root.transform, armourScale * scale * Mathf.Max(.01f, progress));
                    }
                    else WorldScale(g.Root.transform, Vector3.Scale(fits[asset.Bone], bulk) * scale * Mathf.Max(.01f, progress));
                    // Tearing cloth drifts sideways and back, rises then falls as tear grows, and
                    // shrinks from full size at tear .65 to zero at 1; e.g. tear .825 gives half
                    // size, and tear 1 a vertical offset of -.30 times the scale.
                    if ((active || retiring) && asset.Name.StartsWith("RippingCloth"))
                    {
                        bool remaining = HulkAppearanceRules.ClothVisible(asset.Name, hulkElapsed);
                        g.Root.SetActive(remaining && settled > 0);
                        if (!remaining) continue;
                        float tear = HulkAppearanceRules.TearAt(asset.Name, hulkElapsed);
                        float side = asset.Name.EndsWith("L") ? -1 : 1; float back = asset.Name.Contains("Back") ? -1 : 1;
                        g.Root.transform.position += anchor.rotation * new Vector3(side * tear * .55f, tear * .18f - tear * tear * .48f, back * tear * .38f) * scale;
                        g.Root.transform.rotation *= Quaternion.Euler(tear * back * 36, tear * side * 55, tear * side * 40);
                        if (tear > .65f) WorldScale(g.Root.transform, Vector3.Scale(fits[asset.Bone], bulk) * scale * (1 - (tear - .65f) / .35f));
                    }
                    // Lenses turn red for lethal IronSpider. Glow colour 3 uses 1.5 when lethal,
                    // else eyePower; other glows use 1 plus eyePower.
                    if (asset.Name.Contains("Lens") || asset.Name.Contains("Reactor"))
                    {
                        var eye = lethal && form == WobblerForm.IronSpider ? new Color(1, .03f, .02f) : WobblerCostumes.Color(asset.GlowColor);
                        g.Block.SetColor("_Color", eye); g.Block.SetColor("_EmissionColor", eye * (asset.GlowColor == 3 ? (lethal ? 1.5f : eyePower) : 1 + eyePower));
                        g.Renderer.SetPropertyBlock(g.Block);
                    }
                }
        }
        /// <summary>
        /// Each region starts .11 later and ramps over .38 of the blend, snapping to 1 at .999;
        /// e.g. region 0 at .19 gives .5, region 3 at .33 gives 0.
        /// </summary>
        static float Reveal(int region, float p) { return p >= .999f ? 1 : Mathf.SmoothStep(0, 1, Mathf.Clamp01((p - region * .11f) / .38f)); }
        /// <summary>
        /// Turns a desired world size into local scale by dividing by the parent's lossy scale per
        /// axis, ignoring rotation; the .001 floor avoids dividing by zero.
        /// </summary>
        static void WorldScale(Transform t, Vector3 size)
        {
            var parent = t.parent ? t.parent.lossyScale : Vector3.one;
            t.localScale = new Vector3(size.x / Mathf.Max(.001f, Mathf.Abs(parent.x)), size.y / Mathf.Max(.001f, Mathf.Abs(parent.y)), size.z / Mathf.Max(.001f, Mathf.Abs(parent.z)));
        }
        void OnDestroy()
        {
            // disposed is set first so Use and Apply stop working on a destroyed wardrobe.
            disposed = true;
            foreach (var v in views) if (v.View) Destroy(v.View.gameObject);
            foreach (var v in views) if (v.EyeMesh) Destroy(v.EyeMesh);
            foreach (var t in anchors) if (t) Destroy(t.gameObject);
            foreach (var p in garments.Values) foreach (var g in p) { if (g.Root) Destroy(g.Root); if (g.Mesh) Destroy(g.Mesh); }
            foreach (var m in owned) if (m) Destroy(m);
            if (surface != null) surface.Dispose();
            // Restores each captured renderer's enabled flag from the snapshot taken in Capture.
            if (originals != null) for (var i = 0; i < originals.Length; i++) if (originals[i]) originals[i].enabled = originalState[i];
            // Clears the unit's links only when they still point at this wardrobe.
            if (unit != null && unit.Art == this) { unit.Art = null; unit.NativeSurface = null; }
        }
    }
}
