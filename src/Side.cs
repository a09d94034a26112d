using System;
using System.Diagnostics;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Utils;
using UnityEngine;
using HarmonyLib;
using static GalraVan.Plugin;
using Debug = UnityEngine.Debug;

namespace GalraVan;

/// <summary>
/// Side a combat participant belongs to; stored as a byte, so values must stay within 0–255.
/// </summary>
internal enum Side : byte
{
    Environment,
    Player,
    Pet,
    Enemy
}
