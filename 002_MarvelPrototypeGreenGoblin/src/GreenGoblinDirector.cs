using System;
using System.Runtime.Serialization;
using UnityEngine;
using BepInEx.Configuration;

namespace MarvelPrototype.GreenGoblin
{
    internal sealed class CostumeProfile
    {
        internal static readonly CostumeProfile Goblin = new CostumeProfile { Pack = "GoblinProps.bin", Colors = new[] { new Color(.24f, .5f, .1f), new Color(.4f, .13f, .58f), new Color(.31f, .09f, .46f) }, Head = new[] { "Mask", "Hat" }, Torso = new[] { new Piece { Name = "Tunic", Grow = 1.45f } }, Hip = new[] { new Piece { Name = "Belt", Grow = 1.25f } }, Foot = "Boot" };
        internal static readonly CostumeProfile Octopus = new CostumeProfile { Pack = "OckProps.bin", Colors = new[] { new Color(.2f, .42f, .18f), new Color(.42f, .26f, .13f), new Color(.17f, .36f, .15f) }, Region = bone => { string b = bone.ToLowerInvariant(); return b.Contains("head") || b.Contains("neck") ? 3 : b.Contains("arm") || b.Contains("elbow") || b.Contains("hand") ? 1 : 0; }, HeadScale = 1.4f, Head = new[] { "Head", "Hair", "Goggles" }, Torso = new[] { new Piece { Name = "Belly", Grow = 2.1f }, new Piece { Name = "Coat", Grow = 1.45f }, new Piece { Name = "Frame", Grow = 1.45f } }, Foot = "Shoe", SkinParts = new[] { "Head" } };
        internal string Pack;
        internal Color[] Colors;
        internal float HeadScale = 1.06f;
        internal string[] Head = new string[0];
        internal Piece[] Torso = new Piece[0], Hip = new Piece[0];
        internal Func<string, int> Region;
        internal string Foot;
        internal string[] SkinParts = new string[0];
        internal sealed class Piece { internal string Name; internal float Grow = 1f; internal Vector3 Shift; }
    }

    internal static class GalactusPrice
    {
        internal const int OldDefault = 100000, NewDefault = 65535, TabsMax = 65535;
        internal static int Applied = -1;
        internal static string Report = "";
        private static ConfigEntry<int> migratedTo;

        internal static void Bind(BepInEx.Configuration.ConfigFile c) =>
            migratedTo = c.Bind("Galactus", "CostMigration", 0, "Internal: set when MarvelPrototype's [Galactus] Cost default was moved from 100000 to 65535 (the TABS price maximum; do not edit).");

        internal static void Apply(object launcher)
        {
            try
            {
                Type cfg = R.Type("MarvelPrototype.GalactusConfig");
                ConfigEntry<int> entry = R.Get(cfg, "cost") as ConfigEntry<int>;
                if (entry == null)
                {
                    GoblinPlugin.WarnOnce("galactus_cfg", "Galactus config entry not found; price unchanged.");
                    return;
                }
                string migration = "kept " + entry.Value;
                if (migratedTo.Value != NewDefault)
                {
                    if (entry.Value == OldDefault)
                    {
                        entry.Value = NewDefault;
                        migration = "migrated " + OldDefault + " -> " + NewDefault;
                    }
                    else
                    {
                        migration = "custom value " + entry.Value + " kept";
                    }
                    migratedTo.Value = NewDefault;
                }
                int cost = Mathf.Clamp(entry.Value, 1, TabsMax);
                if (cost != entry.Value)
                    GoblinPlugin.WarnOnce("galactus_wrap", "Galactus Cost " + entry.Value + " is above the TABS maximum " + TabsMax + " (it would wrap); using " + TabsMax + ".");
                R.Set(cfg, "Cost", cost);
                object blueprint = R.Get(launcher, "galactusBlueprint");
                if (blueprint == null)
                {
                    GoblinPlugin.WarnOnce("galactus_bp", "Galactus blueprint not found; menu price unchanged.");
                    return;
                }
                Type modUnit = R.Type("ModdingForDummies.TABSSimp.ModUnit");
                object wrap = modUnit == null ? null : FormatterServices.GetUninitializedObject(modUnit);
                if (wrap != null)
                {
                    R.Set(wrap, "internalObject", blueprint);
                    R.Set(wrap, "Cost", cost);
                }
                Applied = wrap == null ? -1 : Convert.ToInt32(R.Get(wrap, "Cost") ?? -1);
                Report = "Galactus price: " + migration + "; blueprint cost now " + Applied;
                GoblinPlugin.Log(Report);
            }
            catch (Exception e) { GoblinPlugin.Error("Galactus price change failed: " + e.GetBaseException()); }
        }
    }
}
