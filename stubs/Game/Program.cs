// The game program: starts the stand-in host with Raven Post loaded into it, then reads the
// player's commands, one a line, and after each prints what the game would now show.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

internal static class Program
{
    private static void Main()
    {
        ValheimHost host = new ValheimHost();
        host.LoadPlugins(typeof(RavenPost.Plugin).Assembly);
        host.StartWorld(load: true);
        host.Frame();
        Show(host, null);
        // Frames run only while a command is carried out, so the world stands still while the
        // prompt waits, unlike the game, which keeps running in real time.
        while (true)
        {
            System.Console.Write("> ");
            string line = System.Console.ReadLine();
            if (System.Console.IsInputRedirected || line == null)
            {
                System.Console.WriteLine(line);
            }
            string[] words = (line ?? "quit").Trim().Split(' ', 2);
            string rest = words.Length > 1 ? words[1].Trim() : "";
            if (words[0] == "quit")
            {
                host.Save();
                return;
            }
            string said = Run(host, words[0], rest);
            if (words[0] != "wait")
            {
                // The player takes a moment between commands; the game goes on meanwhile.
                host.Wait(0.5f);
            }
            Show(host, said);
        }
    }

    private static string Run(ValheimHost host, string command, string rest)
    {
        // "ITEM [N]": the item's name may hold spaces, the count comes last.
        string[] parts = rest.Split(' ');
        bool counted = parts.Length > 1 && int.TryParse(parts[^1], out _);
        string item = counted ? string.Join(" ", parts[..^1]) : rest;
        int amount = counted ? int.Parse(parts[^1]) : 1;
        float[] xz = parts.Select(p => float.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : float.NaN).ToArray();
        switch (command)
        {
            case "give": return host.Give(item, amount);
            case "bag": return host.Bag();
            case "craft": return host.Craft(rest);
            case "tooltip": return host.Tooltip(rest);
            case "use": return host.Use(rest);
            // Only the Raven Perch can be built, at exactly two given numbers or else at the
            // player's position, while in the game the player picks a piece from the hammer's menu
            // and places it by aiming.
            case "build": return host.Build("Raven Perch", xz.Length == 2 ? new Vector3(xz[0], 0f, xz[1]) : (Vector3?)null);
            case "goto" when xz.Length == 2: host.Goto(xz[0], xz[1]); return null;
            case "look": return host.Look(rest);
            case "key" when System.Enum.TryParse(rest, true, out KeyCode key): host.Key(key); return null;
            case "type": host.Type(rest); return null;
            case "open": return host.Open();
            case "close": host.Close(); return null;
            case "put": return host.Put(item, amount);
            case "take": return host.Take(item, amount);
            case "click": return host.Click(rest);
            case "remove": return host.Remove();
            case "smash": return host.Smash();
            case "wait" when float.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds): host.Wait(seconds); return null;
            case "scene": return string.Join("\n", host.Scene());
            case "globalkey": host.GlobalKey(rest); return null;
            case "join": host.Join(rest); return null;
            case "leave": host.Leave(rest); return null;
            case "logout": host.Logout(); return null;
            case "login": host.Login(rest); return null;
            default: return "Commands: give bag craft tooltip use build goto look key type open close put take click remove smash wait scene globalkey join leave logout login quit";
        }
    }

    private static void Show(ValheimHost host, string said)
    {
        List<string> lines = new List<string>();
        if (!string.IsNullOrEmpty(said))
        {
            lines.Add(said);
        }
        lines.AddRange(host.News());
        string textBox = host.TextBox();
        if (textBox != null)
        {
            lines.Add(textBox);
        }
        List<string> window = host.Window();
        if (window.Count > 0)
        {
            lines.Add("+-- window --");
            lines.AddRange(window.Select(l => "| " + l));
            lines.Add("+------------");
        }
        lines.ForEach(System.Console.WriteLine);
    }
}
