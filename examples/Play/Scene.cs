// The scene's objects with their inspector values, as the Unity scene holds them.
using System;
using System.Linq;
using UnityEngine;

public static class Scene
{
    public static Main main;
    public static NetBench netBench;
    public static MainUI mainUI;

    public static void Build(string mech3GameLocation, string world = "c1", string mission = "readerm1")
    {
        GameObject cam = new GameObject("Main Camera");
        cam.tag = "MainCamera";
        cam.AddComponent<Camera>();

        GameObject game = new GameObject("Main");
        main = game.AddComponent<Main>();
        main.mech3GameLocation = mech3GameLocation;
        main.cWorld = world;
        main.cMap = mission;
        netBench = game.AddComponent<NetBench>();

        mainUI = new GameObject("MainUI").AddComponent<MainUI>();
    }

    public static void Print(int frame)
    {
        Console.WriteLine("frame " + frame + " t=" + Time.time.ToString("0.00") + " net=" + (netBench.running ? netBench.mode.ToString() : "off") + " stage=" + mainUI.stage);
        if (main.world == null) return;
        foreach (Mech m in main.mechs.ToList())
        {
            if (m == null) continue;
            Console.WriteLine("  " + m.name + " " + m.controlMode + " pos=" + m.mNode.transform.position + " speed=" + m.mNode.speed.ToString("0.0")
                + " heat=" + m.heat.ToString("0.0") + " target=" + (m.targetMech != null ? m.targetMech.name : "-"));
        }
    }
}
