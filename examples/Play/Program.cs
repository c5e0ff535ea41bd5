// The start: does the host's part (what Unity and the scene do) and no more.
// Usage: Play [frames] [input file]. Input lines: "<frame> <action> <args>", actions:
//   down/up <button>, keydown/keyup <KeyCode>, mousedown/mouseup <n>, mouse <dx> <dy>,
//   cursor <x> <y>, click <GUI label>, type <label before the field>|<text>, press <Main method, e.g. LoadWorld>,
//   uidown/uiup <uGUI object's path under MainUI> (pointer down / up and click), uislide <Slider's path> <value>.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

static class Program
{
    static int Main(string[] args)
    {
        int frames = args.Length > 0 ? int.Parse(args[0]) : 500;
        var actions = new List<string[]>();
        if (args.Length > 1)
        {
            foreach (string line in File.ReadAllLines(args[1]))
            {
                string l = line.Trim();
                if (l.Length > 0 && !l.StartsWith("#")) actions.Add(l.Split(new[] { ' ' }, 3));
            }
        }

        Scene.Build(Path.Combine(Path.GetTempPath(), "unmech3-play"));

        for (int f = 0; f < frames && !Application.quitRequested; f++)
        {
            foreach (string[] a in actions.Where(a => int.Parse(a[0]) == f)) Apply(a[1], a.Length > 2 ? a[2] : "");
            PlayerLoop.RunFrame();
            if (f % 50 == 0) Scene.Print(f);
        }
        PlayerLoop.Quit();
        return 0;
    }

    static void Apply(string action, string arg)
    {
        string[] p = arg.Split(' ');
        switch (action)
        {
            case "down": Input.SetButton(arg, true); break;
            case "up": Input.SetButton(arg, false); break;
            case "keydown": Input.SetKey((KeyCode)Enum.Parse(typeof(KeyCode), arg), true); break;
            case "keyup": Input.SetKey((KeyCode)Enum.Parse(typeof(KeyCode), arg), false); break;
            case "mousedown": Input.SetMouseButton(int.Parse(arg), true); break;
            case "mouseup": Input.SetMouseButton(int.Parse(arg), false); break;
            case "mouse": Input.SetAxis("Mouse X", float.Parse(p[0])); Input.SetAxis("Mouse Y", float.Parse(p[1])); Input.SetMousePosition(Input.mousePosition + new Vector3(float.Parse(p[0]), float.Parse(p[1]), 0)); break;
            case "cursor": Input.SetMousePosition(new Vector3(float.Parse(p[0]), float.Parse(p[1]), 0)); break;
            case "click": GUILayout.QueueClick(arg); break;
            case "type": GUILayout.Type(arg.Split('|')[0], arg.Split('|')[1]); break;
            case "press": typeof(global::Main).GetMethod(arg).Invoke(Scene.main, null); break;
            case "uidown": Scene.Pointer(arg, true); break;
            case "uiup": Scene.Pointer(arg, false); break;
            case "uislide": Scene.Slide(arg.Remove(arg.LastIndexOf(' ')), float.Parse(p.Last())); break;
        }
        Console.WriteLine("> " + action + " " + arg);
    }
}
