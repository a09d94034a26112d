using System;
using System.IO;
using UnityEngine;

public static class Program
{
    public static int Main()
    {
        Host.Boot(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx"));
        for (int i = 0; i < 3; i++) Engine.Step();
        Console.WriteLine(Host.Screen());
        return 0;
    }
}
