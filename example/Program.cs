using System;
using System.IO;
using UnityEngine;

public static class Program
{
    public static int Main()
    {
        var plugin = Host.Boot(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx"));
        for (int i = 0; i < 3; i++) Engine.Step();
        Show("The widget after the start");

        Encounter.Play();
        Engine.Step();
        Show("After the encounter: the death recap over the widget");
        Engine.Press(KeyCode.F8);
        Engine.Step();
        Show("F8 closes the recap");

        // Tab frees the mouse in the game; the title bar's buttons show.
        Cursor.visible = true;
        Engine.Click("you → Brute");
        Engine.Step();
        Show("A hit clicked open");

        // The brute is left alone: the server ends the fight after the idle time and the grace.
        Engine.Run(20f);
        Engine.Click("Fight");
        Engine.Step();
        Engine.Click("Erik");
        Engine.Step();
        Show("The Fight tab: the last fight, the player's row clicked open");
        Engine.Click("History");
        Engine.Step();
        Show("History");

        // The game shuts down: Unity destroys the plug-in, which closes its log file.
        Engine.Destroy(plugin);
        return 0;
    }

    static void Show(string title)
    {
        Console.WriteLine("=== " + title + " ===");
        Console.WriteLine(Host.Screen());
        Console.WriteLine();
    }
}
