/*
 * Declares NativeAssetKind, which sorts effect and projectile assets into thirteen kinds.
 */
using System.Security.Cryptography;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace MarvelPrototype
{
    /// <summary>
    /// The values are not assigned, so they count up from zero and a default field reads as Arrow.
    /// </summary>
    internal enum NativeAssetKind
    {
        Arrow,
        Bullet,
        Energy,
        Missile,
        Lightning,
        Explosion,
        Smoke,
        Impact,
        Dust,
        Muzzle,
        Fire,
        Beam,
        FireProjectile,
    }
}
