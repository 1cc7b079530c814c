/*
 * The start: the host's part and no more. It starts the stand-in game (the player rig) and engine,
 * loads the plug-in as BepInEx's chainloader does, in the working folder as the game folder, then,
 * for each argument, presses the wrist-menu button whose label starts with it, for "wait:5" runs
 * 5 s of frames, or for "key:F8" presses that key. Frames run between presses and a few seconds
 * after the last.
 */
using System;
using System.Globalization;
using BepInEx.Bootstrap;
using FistVR;
using Sodalite.Api;
using UnityEngine;

public static class Host
{
    /// <summary>Starts the game and loads the plug-in.</summary>
    public static DoomLoader.Plugin Start()
    {
        GM.Boot();
        DoomLoader.Plugin plugin = Chainloader.Load<DoomLoader.Plugin>();
        Engine.Frame();
        return plugin;
    }

    /// <summary>Presses the wrist-menu button whose label starts with the text; false when there is none.</summary>
    public static bool Press(string label)
    {
        foreach (WristMenuSectionProxy section in WristMenuAPI.Sections)
            foreach (WristMenuButton button in section.Buttons)
                if (button.Text.StartsWith(label, StringComparison.OrdinalIgnoreCase))
                {
                    Console.WriteLine("[Host] Pressing \"" + button.Text + "\"");
                    button.Click();
                    return true;
                }
        Console.WriteLine("[Host] No wrist-menu button \"" + label + "\"");
        return false;
    }

    public static int Main(string[] args)
    {
        Start();
        foreach (string arg in args)
        {
            if (arg.StartsWith("wait:")) Engine.Run(float.Parse(arg.Substring(5), CultureInfo.InvariantCulture));
            else if (arg.StartsWith("key:")) { Input.Press((KeyCode)Enum.Parse(typeof(KeyCode), arg.Substring(4))); Engine.Run(1f); }
            else { Press(arg); Engine.Run(1f); }
        }
        Engine.Run(3f);
        return 0;
    }
}
