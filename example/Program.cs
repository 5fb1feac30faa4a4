// The start: does the host's part and no more. It is BepInEx (the plugin is added to a manager
// object, so its Awake runs) and the game (the world boots, each input line goes to the game's
// console, frames pass, and what the console and the HUD show is printed; at the end of input the
// game shuts down).
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;
using UnityEngine;

public static class Program
{
    /// <summary>Frames that pass after each line: one second of game time.</summary>
    private const int FramesPerLine = 50;

    public static int Main(string[] args)
    {
        string gameFolder = args.Length > 0 ? args[0] : Path.Combine(Directory.GetCurrentDirectory(), "game");
        Chainloader.Initialize(gameFolder);
        Chainloader.LoadPlugins(typeof(ValheimMod.ValheimMod).Assembly);
        GameWorld.Boot();

        var shown = new Shown();
        shown.Print();
        string line;
        while ((line = System.Console.In.ReadLine()) != null)
        {
            System.Console.WriteLine("> " + line);
            // As in the game, a command that fails is logged and play goes on.
            try { global::Console.instance.TryRunCommand(line); }
            catch (Exception e) { System.Console.WriteLine("Error: " + e.GetType().Name + ": " + e.Message); }
            for (int i = 0; i < FramesPerLine; i++) Frame.Step();
            shown.Print();
        }
        Application.Quit();
        Frame.Step();
        shown.Print();
        return 0;
    }

    /// <summary>Prints what the console, the HUD and the raven showed since the last print.</summary>
    private class Shown
    {
        private int console, messages, tutorials;

        public void Print()
        {
            console = PrintNew(global::Console.instance.m_chatBuffer, console, "");
            messages = PrintNew(MessageHud.instance.m_shown, messages, "[HUD] ");
            tutorials = PrintNew(Tutorial.instance.m_shown, tutorials, "[Raven] ");
        }

        private static int PrintNew(List<string> lines, int from, string prefix)
        {
            for (int i = from; i < lines.Count; i++) System.Console.WriteLine(prefix + lines[i]);
            return lines.Count;
        }
    }
}
