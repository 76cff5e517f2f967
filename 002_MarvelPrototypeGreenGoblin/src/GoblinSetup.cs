/*
 * Outfits a spawned custom unit by choosing, from its blueprint, which body, costume and
 * controller components to add to the unit's game object. Ensure is called from the plugin's
 * periodic scan and reuses one GoblinSetup per unit. Attach does its work once per component,
 * because attempted is set before anything else. Each branch adds its components inside try; if
 * anything throws, it destroys what it added and logs an error, so a failed unit stays plain and
 * is not retried. Dump logs the rig layout of the first Green Goblin only.
 */
using System;
using System.Linq;
using System.Text;
using UnityEngine;

namespace MarvelPrototype.GreenGoblin
{
    public sealed class GoblinSetup : MonoBehaviour
    {
        private bool attempted;
        /// <summary>
        /// Static, so the rig dump is written once per process, for the first Green Goblin that
        /// gets past its setup log.
        /// </summary>
        private static bool dumped;

        /// <summary>
        /// Lists the distinct Behaviour types, inactive ones included. For each rigidbody it gives
        /// mass, kinematic flag, parent and attached colliders, marked "self" when a collider sits
        /// on the body's own transform. It then reads the named limb fields from u.Data by
        /// reflection, printing null when a value is neither a Transform nor a Rigidbody.
        /// </summary>
        private static void Dump(GUnit u)
        {
            StringBuilder s = new StringBuilder();
            s.Append("GOBLIN_RIG behaviours=");
            s.Append(string.Join(",", u.Unit.GetComponentsInChildren<Behaviour>(true).Select(b => b.GetType().Name).Distinct().ToArray()));
            foreach (Rigidbody b in u.Bodies)
            {
                string[] cols = u.Unit.GetComponentsInChildren<Collider>(true)
                    .Where(c => c.attachedRigidbody == b)
                    .Select(c => c.GetType().Name + "@" + (c.transform == b.transform ? "self" : c.name)).ToArray();
                s.Append(" | rb " + b.name + " m=" + b.mass.ToString("0.0") + " kin=" + b.isKinematic +
                    " parent=" + (b.transform.parent ? b.transform.parent.name : "-") + " cols=" + string.Join("+", cols));
            }
            foreach (string field in new[] { "head", "torso", "hip", "footLeft", "footRight", "leftHand", "rightHand", "legLeft", "legRight", "leftArm", "rightArm" })
            {
                object value = R.Get(u.Data, field);
                Transform t = value as Transform; Rigidbody r = value as Rigidbody;
                s.Append(" | data." + field + "=" + (t ? t.name + "(rb:" + (t.GetComponent<Rigidbody>() ? "y" : "n") + ")" :
                    (r ? r.name + "(rb)" : "null")));
            }
            GoblinPlugin.Log(s.ToString());
        }

        internal static void Ensure(GUnit u)
        {
            // Units missing any core part are skipped without adding a component, so they are
            // checked again on a later scan.
            if (u == null || !u.Unit || !u.Main || !u.Head || !u.Torso) return;
            GoblinSetup existing = u.Unit.GetComponent<GoblinSetup>();
            // Looking up the component first means repeated scans reuse a single GoblinSetup
            // instead of stacking new ones.
            if (!existing) existing = u.Unit.gameObject.AddComponent<GoblinSetup>();
            existing.Attach(u);
        }

        private void Attach(GUnit u)
        {
            // Setting the flag before any work means a setup that throws is never retried for this
            // unit.
            if (attempted) return;
            attempted = true;
            // Attach each outfitting exactly once.
            GoblinCostume costume = null;
            GoblinController controller = null;
            OckController ock = null;
            // Blueprints are checked in the order Mysterio, Scorpion, Rhino, Octopus. The null
            // guards stop an unset field from matching, and anything else falls through to the
            // Green Goblin path.
            if (GoblinPlugin.MysterioBlueprint != null && u.Blueprint == GoblinPlugin.MysterioBlueprint)
            {
                MysterioBody body = null;
                MysterioController mc = null;
                try
                {
                    body = gameObject.AddComponent<MysterioBody>();
                    // Mysterio's profile turns team tint off and sprints 10% faster than he runs.
                    body.Build(u, new BodyProfile {
                        Rig = "Mysterio",
                        Height = MysterioRules.Height,
                        Walk = MysterioRules.WalkSpeed,
                        Run = MysterioRules.RunSpeed,
                        Sprint = MysterioRules.RunSpeed * 1.1f,
                        Mass = MysterioRules.Mass,
                        TeamTint = false
                    }, null, null);
                    mc = gameObject.AddComponent<MysterioController>();
                    mc.Initialize(u, body);
                    GoblinPlugin.Log("Mysterio ready: unit=" + u.Id + " team=" + u.Team +
                        " height=" + body.Height.ToString("0.00") + " " + mc.Describe());
                }
                catch (Exception e)
                {
                    // Removing the controller and body on failure leaves the unit without
                    // half-built parts.
                    if (mc) Destroy(mc); if (body) Destroy(body);
                    GoblinPlugin.Error("Mysterio setup failed once: " + e);
                }
                return;
            }
            if (GoblinPlugin.ScorpionBlueprint != null && u.Blueprint == GoblinPlugin.ScorpionBlueprint)
            {
                ScorpionBody body = null;
                ScorpionController sc = null;
                try
                {
                    body = gameObject.AddComponent<ScorpionBody>();
                    // Mass grows with the cube of height relative to 2.05. For example, Height 4.1
                    // gives 2³ = 8 times ScorpionRules.Mass.
                    body.Build(u, new BodyProfile
                    {
                        Rig = "Scorpion",
                        Height = ScorpionRules.Height,
                        Walk = ScorpionRules.WalkSpeed,
                        Run = ScorpionRules.RunSpeed,
                        Sprint = ScorpionRules.RunSpeed * 1.2f,
                        Mass = ScorpionRules.Mass * Mathf.Pow(ScorpionRules.Height / 2.05f, 3f),
                        EyeScale = 1.55f,
                        EyeOut = 0.05f
                    }, null, null);
                    sc = gameObject.AddComponent<ScorpionController>();
                    sc.Initialize(u, body);
                    GoblinPlugin.Log("Scorpion ready: unit=" + u.Id + " team=" + u.Team +
                        " height=" + body.Height.ToString("0.00") + " " + sc.Describe());
                }
                catch (Exception e)
                {
                    if (sc) Destroy(sc); if (body) Destroy(body);
                    GoblinPlugin.Error("Scorpion setup failed once: " + e);
                }
                return;
            }
            if (GoblinPlugin.RhinoBlueprint != null && u.Blueprint == GoblinPlugin.RhinoBlueprint)
            {
                RhinoBody body = null;
                RhinoController rc = null;
                try
                {
                    body = gameObject.AddComponent<RhinoBody>();
                    // Mass is 2500 at height 3.3 and scales with the cube of height. For example,
                    // Height 1.65 gives 2500 × 0.125 = 312.5. Sprint uses the charge speed.
                    body.Build(u, new BodyProfile {
                        Rig = "Rhino",
                        Height = RhinoRules.Height,
                        Walk = RhinoRules.WalkSpeed,
                        Run = RhinoRules.RunSpeed,
                        Sprint = RhinoRules.ChargeSpeed,
                        Mass = 2500f * Mathf.Pow(RhinoRules.Height / 3.3f, 3f)
                    }, null, null);
                    rc = gameObject.AddComponent<RhinoController>();
                    rc.Initialize(u, body);
                    GoblinPlugin.Log("Rhino ready: unit=" + u.Id + " team=" + u.Team +
                        " height=" + body.Height.ToString("0.00") + " parts=" + body.Parts.Count);
                }
                catch (Exception e)
                {
                    if (rc) Destroy(rc); if (body) Destroy(body);
                    GoblinPlugin.Error("Rhino setup failed once: " + e);
                }
                return;
            }
            if (GoblinPlugin.OckBlueprint != null && u.Blueprint == GoblinPlugin.OckBlueprint)
            {
                try
                {
                    costume = gameObject.AddComponent<GoblinCostume>();
                    // Doctor Octopus reuses GoblinCostume with the Octopus profile, while Green
                    // Goblin passes null.
                    costume.Build(u, CostumeProfile.Octopus);
                    ock = gameObject.AddComponent<OckController>();
                    ock.Initialize(u, costume);
                    GoblinPlugin.Log("Doctor Octopus ready: unit=" + u.Id + " team=" + u.Team +
                        " scale=" + u.Scale.ToString("0.00") + " " + costume.Report);
                }
                catch (Exception e)
                {
                    if (ock) Destroy(ock); if (costume) Destroy(costume);
                    GoblinPlugin.Error("Doctor Octopus setup failed once: " + e);
                }
                return;
            }
            try
            {
                costume = gameObject.AddComponent<GoblinCostume>();
                costume.Build(u, null);
                controller = gameObject.AddComponent<GoblinController>();
                controller.Initialize(u);
                GoblinPlugin.Log("Green Goblin ready: unit=" + u.Id + " team=" + u.Team +
                    " scale=" + u.Scale.ToString("0.00") + " " + costume.Report);
                // The dump runs only after costume and controller succeed, and only for the first
                // such unit.
                if (!dumped) { dumped = true; Dump(u); }
            }
            catch (Exception e)
            {
                if (controller) Destroy(controller); if (costume) Destroy(costume);
                GoblinPlugin.Error("Green Goblin setup failed once: " + e);
            }
        }
    }
}
