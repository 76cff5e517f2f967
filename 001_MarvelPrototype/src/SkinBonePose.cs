/*
 * Declares SkinBonePose, a plain struct that pairs one RigPoint with one RigBasis.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace MarvelPrototype
{
    internal struct SkinBonePose
    {
        internal RigPoint Point;
        internal RigBasis Basis;
    }
}
