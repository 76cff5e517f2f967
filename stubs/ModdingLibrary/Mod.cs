// Stand-in for the modding library the plug-ins depend on (a BepInEx plug-in, GUID myname.myfirstmod): factions and
// units made by cloning a template blueprint into the game's content database, with setters that write the blueprint.
using System.Linq;
using BepInEx;
using DM;
using Landfall.TABS;
using UnityEngine;

namespace ModdingForDummies.TABSSimp
{
    [BepInPlugin("myname.myfirstmod", "Modding Library", "1.0.0")]
    public class ModdingLibraryPlugin : BaseUnityPlugin { }

    public static class Mod
    {
        public static ModFaction CreateFaction(string name, Sprite icon)
        {
            var faction = ScriptableObject.CreateInstance<Faction>();
            faction.name = name;
            faction.Entity.Name = name;
            faction.Entity.SpriteIcon = icon;
            ContentDatabase.Instance().AddFaction(faction);
            return new ModFaction(faction);
        }

        public static ModFaction GetFaction(string name)
        {
            Faction f = ContentDatabase.Instance().GetAllFactions().FirstOrDefault(x => x.Entity.Name == name);
            return f == null ? null : new ModFaction(f);
        }
    }

    public class ModFaction
    {
        public Faction internalObject;
        public ModFaction(Faction faction) { internalObject = faction; }

        public bool Visible { get { return internalObject.m_displayFaction; } set { internalObject.m_displayFaction = value; } }
        public Sprite Icon { get { return internalObject.Entity.SpriteIcon; } set { internalObject.Entity.SpriteIcon = value; } }

        // A copy of the named template, renamed, in this faction and in the database; null if there is no such template.
        public ModUnit NewUnit(string name, string template)
        {
            UnitBlueprint source = ContentDatabase.Instance().GetAllUnitBlueprints().FirstOrDefault(b => b.Entity.Name == template);
            if (source == null) return null;
            UnitBlueprint copy = Object.Instantiate(source);
            copy.name = name;
            copy.Entity.Name = name;
            internalObject.Units = internalObject.Units.Concat(new[] { copy }).ToArray();
            ContentDatabase.Instance().AddUnit(copy);
            return new ModUnit { internalObject = copy };
        }
    }

    // Every setter writes the blueprint, so an instance made without its constructor works as well.
    public class ModUnit
    {
        public UnitBlueprint internalObject;
        public float Health { get { return internalObject.health; } set { internalObject.health = value; } }
        public float Speed { get { return internalObject.movementSpeedMultiplier; } set { internalObject.movementSpeedMultiplier = value; } }
        public float Mass { get { return internalObject.massMultiplier; } set { internalObject.massMultiplier = value; } }
        public float Size { get { return internalObject.sizeMultiplier; } set { internalObject.sizeMultiplier = value; } }
        public int Cost { get { return internalObject.cost; } set { internalObject.cost = value; } }
        public float Balance { get { return internalObject.balanceMultiplier; } set { internalObject.balanceMultiplier = value; } }
        public Sprite Icon { get { return internalObject.Entity.SpriteIcon; } set { internalObject.Entity.SpriteIcon = value; } }
    }
}
