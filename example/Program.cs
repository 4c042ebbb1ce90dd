// The start: does the Unity host's part for the client (see README). Runs the frame loop in real time and reads
// commands from the terminal or --script FILE, each a thing a person does or sees.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using UnityEngine;
using UnityEngine.Host;
using UnityEngine.UIElements;

namespace Elbevo.Example
{
    public static class Program
    {
        const float FrameSeconds = 1f / 60f;

        public static int Main(string[] args)
        {
            string scene = "Boot", script = null;
            for (var i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--scene") scene = args[++i];
                else if (args[i] == "--script") script = args[++i];
                else if (args[i] == "--data") Engine.SetPersistentDataPath(args[++i]);
            }

            var lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                using var reader = script != null ? new StreamReader(script) : Console.In;
                for (string line; (line = reader.ReadLine()) != null;) lines.Add(line);
                if (script == null) lines.Add("quit");
            }) { IsBackground = true }.Start();

            if (Array.IndexOf(args, "--edit") >= 0) ExampleHost.Edit(scene);
            else ExampleHost.Start(scene);
            var clock = Stopwatch.StartNew();
            var last = 0.0;
            var waitUntil = 0.0;
            while (!Engine.QuitRequested)
            {
                // A frame first: the scene's Awake and Start have run before the first command.
                var now = clock.Elapsed.TotalSeconds;
                Engine.Frame((float)Math.Max(now - last, 0));
                last = now;
                // Unity logs an exception thrown in an event handler and goes on.
                if (now >= waitUntil && lines.TryTake(out var line))
                    try { waitUntil = now + Run(line.Trim()); }
                    catch (Exception e) { UnityEngine.Debug.LogException(e); }
                Thread.Sleep(TimeSpan.FromSeconds(FrameSeconds));
            }
            ExampleHost.Stop();
            return 0;
        }

        /// <summary>Runs one command; returns the seconds to wait before the next.</summary>
        static double Run(string line)
        {
            if (line.Length == 0 || line.StartsWith("#")) return 0;
            var parts = line.Split(' ', 5, StringSplitOptions.RemoveEmptyEntries);
            float F(int i) => float.Parse(parts[i], CultureInfo.InvariantCulture);
            // press, hold and release end with an optional device name (no number): keyboard, mouse or gamepad.
            var device = parts.Length > 2 && !float.TryParse(parts[^1], NumberStyles.Float, CultureInfo.InvariantCulture, out _) ? parts[^1] : null;
            var values = parts.Length - (device != null ? 1 : 0);
            switch (parts[0])
            {
                case "press": InputHost.Press(parts[1], device); break;
                case "hold": InputHost.Hold(parts[1], values > 3 ? new Vector2(F(2), F(3)) : values > 2 ? F(2) : 1f, device); break;
                case "release": InputHost.Release(parts[1], device); break;
                case "point": InputHost.PointAt(F(1), F(2)); break;
                case "click": Ui(() => { if (!GameScene.Click(parts[1])) UIToolkitHost.Click(parts[1]); }); break;
                case "toggle": Ui(() => UIToolkitHost.Toggle(parts[1])); break;
                case "set": Ui(() => UIToolkitHost.Set(parts[1], parts[2])); break;
                case "type": Ui(() => { if (!GameScene.Type(parts[1], string.Join(" ", parts[2..]))) UIToolkitHost.Type(parts[1], string.Join(" ", parts[2..])); }); break;
                case "screen": Console.Write(UIToolkitHost.Dump() + GameScene.Dump() + ExampleHost.SceneView()); break;
                case "wait": return F(1);
                case "quit": Application.Quit(); break;
                default: Console.WriteLine($"Unknown command: {line}"); break;
            }
            return 0;
        }

        /// <summary>A UI command on something not shown (or disabled) is reported, as a person would notice it.</summary>
        static void Ui(Action act)
        {
            try { act(); }
            catch (InvalidOperationException e) { Console.WriteLine(e.Message); }
        }
    }
}
