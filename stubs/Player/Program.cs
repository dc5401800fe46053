// The start (not Unity's player): creates the objects that the engine's scene would, then runs
// the game's frames on the engine stand-in, one input line at a time from standard input, and
// prints what the screen shows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

static class Program
{
    const float AfterLine = 0.5f, AfterInput = 2f;
    static string lastScreen;

    static int Main(string[] args)
    {
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        var game = new List<Assembly> { Assembly.Load("Game") };
        Headless.RunInitializers(game, RuntimeInitializeLoadType.BeforeSceneLoad);
        // The scene holds one object, "Game", with the game's component on it.
        var gameType = game.Select(a => a.GetType("DragonWars.Game")).FirstOrDefault(t => t != null);
        if (gameType != null) new GameObject("Game").AddComponent(gameType);
        Headless.RunInitializers(game, RuntimeInitializeLoadType.AfterSceneLoad);

        string line;
        while (!Headless.quitRequested && (line = Console.In.ReadLine()) != null)
        {
            Apply(line.Trim());
            Run(AfterLine);
            Show();
        }
        if (!Headless.quitRequested) { Run(AfterInput); Show(); }
        Headless.Quit();
        Console.Out.Flush();
        return 0;
    }

    static void Apply(string line)
    {
        if (line.Length == 0) return;
        int sp = line.IndexOf(' ');
        string verb = sp < 0 ? line : line.Substring(0, sp), rest = sp < 0 ? "" : line.Substring(sp + 1);
        switch (verb)
        {
            case "click": GUI.Click(rest); Headless.Frame(); break;
            case "type": GUI.typed = rest; Headless.Frame(); break;
            case "slide":
                if (GUI.Slide(rest)) Headless.Frame();
                else Console.Out.WriteLine("player: not a slider number and a value: " + rest);
                break;
            case "wait":
                if (float.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out var s)) Run(s);
                else Console.Out.WriteLine("player: not a number of seconds: " + rest);
                break;
            case "quit": Application.Quit(); break;
            default:
                if (Enum.TryParse<KeyCode>(line, false, out var key) && Enum.IsDefined(typeof(KeyCode), key)) Input.Press(key);
                else Console.Out.WriteLine("player: unknown input: " + line);
                break;
        }
    }

    static void Run(float seconds)
    {
        float end = Time.unscaledTime + seconds - Headless.Step / 2f;
        while (Time.unscaledTime < end && !Headless.quitRequested) Headless.Frame();
    }

    static void Show()
    {
        string screen = string.Join("\n", GUI.screen);
        if (screen == lastScreen) return;
        lastScreen = screen;
        Console.Out.WriteLine("--- screen t=" + Time.unscaledTime.ToString("0.0", CultureInfo.InvariantCulture));
        if (screen.Length > 0) Console.Out.WriteLine(screen);
    }
}
