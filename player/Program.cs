using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

// Does the Unity player's part for this game: loads the scene BelnoraOpening (the game's object with
// OpeningPlay), runs the frames until Application.Quit or -frames N, and plays the -input script as the
// keyboard, mouse and screen. Game flags pass through untouched.
public static class Player
{
    static int Main(string[] args)
    {
        int frames = 0;
        TextReader script = null;
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "-frames") frames = int.Parse(args[i + 1]);
            if (args[i] == "-input") script = args[i + 1] == "-" ? Console.In : new StreamReader(args[i + 1]);
        }
        Load();
        if (script == null) return EngineLoop.Run(frames);
        int frame = 0;
        for (string line; !EngineLoop.Quit && (frames <= 0 || frame < frames) && (line = script.ReadLine()) != null; )
            frame += Play(line.Trim(), frames > 0 ? frames - frame : int.MaxValue);
        if (frames > frame) EngineLoop.Run(frames - frame);
        return EngineLoop.ExitCode;
    }

    // The scene BelnoraOpening: the game's object with OpeningPlay, which builds the rest.
    public static OpeningPlay Load()
    {
        EngineLoop.Boot("BelnoraOpening", typeof(OpeningPlay).Assembly);
        var play = new GameObject("Opening").AddComponent<OpeningPlay>();
        EngineLoop.SceneLoaded();
        return play;
    }

    // One command of the input script; returns the frames it ran.
    public static int Play(string line, int limit = int.MaxValue)
    {
        if (line.Length == 0 || line.StartsWith("#")) return 0;
        string[] word = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string rest = line.Substring(word[0].Length).Trim();
        switch (word[0])
        {
            case "click": InputFeed.Click(rest); return Run(1);
            case "type": InputFeed.Type(rest); return Run(1);
            case "look": InputFeed.Look(float.Parse(word[1], CultureInfo.InvariantCulture), float.Parse(word[2], CultureInfo.InvariantCulture)); return Run(1);
            case "screen":
                foreach (var (kind, text, _) in GUI.Drawn)
                    if (kind != "Texture" && !string.IsNullOrWhiteSpace(text)) Console.WriteLine(kind + ": " + text.Replace("\n", " / "));
                Console.WriteLine("--");
                return 0;
        }
        var keys = new List<KeyCode>();
        for (int i = 1; i < word.Length; i++) keys.Add(Key(word[i]));
        InputFeed.Hold(keys.ToArray());
        int ran = Run(Math.Min(int.Parse(word[0]), limit));
        InputFeed.Release(keys.ToArray());
        return ran;
    }

    static int Run(int count)
    {
        int ran = 0;
        for (; ran < count && !EngineLoop.Quit; ran++) EngineLoop.Frame();
        return ran;
    }

    static KeyCode Key(string name)
    {
        if (name.Length == 1 && char.IsDigit(name[0])) name = "Alpha" + name;
        if (name == "Esc") name = "Escape";
        if (name == "Enter") name = "Return";
        return Enum.Parse<KeyCode>(name, true);
    }
}
