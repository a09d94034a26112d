/*
 * Checks what one boot of the plug-in sets up: settings with their defaults and limits, saved
 * fights read back from disk with bad lines dropped, the fight RPC wired to the stats, an empty
 * widget frame, and spec strings resolved in English and in Brazilian Portuguese.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using GalraVan;
using UnityEngine;
using Xunit;

public class StartTests
{
    [Fact]
    public void StartBindsSettingsLoadsSavedFightsAndRegistersRpcs()
    {
        var p = new ZPackage();
        new FightSnapshot { Id = 7, Ended = true, Duration = 5f }.Write(p);
        // The file is written before the boot because the boot reads it; it holds one good
        // "ticks|base64" line, one whose payload is not base64 and one with no bar, and only the
        // first is kept.
        File.WriteAllLines(World.SavedFights,
            new[] { DateTime.Now.Ticks + "|" + Convert.ToBase64String(p.GetArray()), "5|not base64", "no bar" });

        var plugin = World.Start();

        Assert.True(plugin.writeFile.Value);
        Assert.Equal(40f, plugin.nearbyRange.Value);
        Assert.Equal(10f, plugin.recapSeconds.Value);
        plugin.recapSeconds.Value = 100f;
        // A value of 100 reads back as 60, the setting's upper limit.
        Assert.Equal(60f, plugin.recapSeconds.Value);
        Assert.Equal(30, Fights.MaxHistory);
        Assert.Equal(12f, plugin.Config.Bind("Fights (server)", "Idle seconds", 0f, "").Value);
        Assert.True(plugin.Config.Bind("Widget", "Visible", false, "").Value);

        Assert.Single(Fights.Saved);
        Assert.Equal(7, Fights.Saved[0].Snap.Id);

        var snap = new ZPackage();
        new FightSnapshot { Id = 42, Duration = 3f }.Write(snap);
        // The routed call reaches the handler that was registered at boot, and that handler makes
        // the snapshot the current fight.
        ZRoutedRpc.instance.InvokeRoutedRPC(0L, "rentedor_CombatLog_Fight", snap);
        Assert.Equal(42, Stats.Current.Id);

        Engine.Step();
        Assert.Equal("Combat Log   Tab frees the mouse\nNo hits yet.", Host.Screen());
    }

    [Fact]
    public void LangReadsSpecsInTheGamesLanguage()
    {
        World.Start();
        Assert.Equal("Base damage: weapon (level 2)", Lang.R(Lang.K("st_base_q", Lang.K("st_weapon"), "2")));
        Assert.Equal("Base damage: Iron sword", Lang.R(Lang.K("st_base", "$item_sword")));
        Assert.Equal("×1.50 (Rested)", Lang.R(Lang.K("x_list", Lang.Num(1.5f), "Rested")));
        Assert.Equal("12 slash, 3 fire", Lang.R("%Dslash=12;fire=3"));
        Assert.Equal("slash resistant, fire very weak", Lang.R("%Rslash=Resistant;fire=VeryWeak"));
        // A key with no text resolves to its own name.
        Assert.Equal("no_such_key", Lang.R(Lang.K("no_such_key")));
        Assert.Equal("{0} in {1} s (health {2}→{3})", Lang.S("dot_line", "1"));

        World.Start("Portuguese_Brazilian");
        Assert.Equal("Dano base: Espada de ferro (nível 2)", Lang.R(Lang.K("st_base_q", "$item_sword", "2")));
        Assert.Equal("×1,50", Lang.R(Lang.K("x", Lang.Num(1.5f))));
        Assert.Equal("12,5", Lang.F1(12.5f));
    }
}
