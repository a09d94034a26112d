using System;
using System.IO;
using UnityEngine;

public static class Program
{
    public static int Main()
    {
        var plugin = Host.Boot(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx"));
        for (int i = 0; i < 3; i++) Engine.Step();
        Console.WriteLine(Host.Screen());

        Encounter.Play();
        Console.WriteLine();
        Console.WriteLine(Host.Screen());
        Console.WriteLine();
        plugin.Config.Bind("Widget", "Detailed", false, "").Value = true;
        Engine.Step();
        Console.WriteLine(Host.Screen());

        // The brute is left alone: the server ends the fight after the idle time and the grace.
        Engine.Run(20f);
        plugin.Config.Bind("Widget", "Fight tab", false, "").Value = true;
        Engine.Step();
        Console.WriteLine();
        Console.WriteLine(Host.Screen());
        return 0;
    }
}
