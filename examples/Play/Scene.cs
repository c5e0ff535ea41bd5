// The scene's objects with their inspector values, as the Unity scene holds them, on a work folder
// for Application.dataPath/persistentDataPath and the stand-in install stubs/mech3.
using System;
using System.IO;
using System.Linq;
using UnityEngine;

public static class Scene
{
    public static Main main;
    public static NetBench netBench;
    public static MainUI mainUI;

    public static void Build(string work, string world = "c1", string mission = "readerm1")
    {
        string root = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs", "mech3"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
        Application.dataPath = Path.Combine(work, "Data");
        Application.persistentDataPath = Path.Combine(work, "persistent");
        Directory.CreateDirectory(Application.dataPath);
        Directory.CreateDirectory(Application.persistentDataPath);
        PlayerLoop.Initialize();

        GameObject cam = new GameObject("Main Camera");
        cam.tag = "MainCamera";
        cam.AddComponent<Camera>();

        GameObject game = new GameObject("Main");
        main = game.AddComponent<Main>();
        main.mech3GameLocation = Path.Combine(root, "stubs", "mech3");
        main.cWorld = world;
        main.cMap = mission;
        netBench = game.AddComponent<NetBench>();
        game.AddComponent<NetWrapper>();

        mainUI = new GameObject("MainUI").AddComponent<MainUI>();
    }

    public static void Print(int frame)
    {
        Console.WriteLine("frame " + frame + " t=" + Time.time.ToString("0.00") + " net=" + (netBench.running ? netBench.mode.ToString() : "off") + " stage=" + mainUI.stage);
        if (main.world == null) return;
        foreach (Mech m in main.mechs.ToList())
        {
            if (m == null) continue;
            Console.WriteLine("  " + m.chassis + " " + m.controlMode + " pos=" + m.mNode.transform.position + " speed=" + m.mNode.speed.ToString("0.0")
                + " heat=" + m.heat.ToString("0.0") + " target=" + (m.targetMech != null ? m.targetMech.chassis.ToString() : "-"));
        }
    }
}
