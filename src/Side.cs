using System;
using System.Diagnostics;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using GUIFramework;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using HarmonyLib;
using static GalraVan.CombatLogPlugin;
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
