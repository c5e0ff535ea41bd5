using System;
using System.IO;
using UnityEngine;

// Starts the program as examples/Play joins it (the scene's objects on the stand-in install), once per test run.
public static class Game
{
    public static Main Boot()
    {
        if ((object)Scene.main == null)
        {
            Scene.Build(Path.Combine(Path.GetTempPath(), "unmech3-tests-" + Guid.NewGuid().ToString("N")));
            PlayerLoop.RunFrame();
        }
        return Scene.main;
    }

    // Unloads any mission and launches mission readerm1 on world c1, as the launch button does.
    public static Main LoadWorld()
    {
        Main main = Boot();
        main.DeleteWorld();
        PlayerLoop.RunFrame();
        main.LoadWorld();
        PlayerLoop.RunFrame();
        return main;
    }

    // A click on the uGUI object at the path under the UI root, as examples/Play's uidown and uiup.
    public static void Click(string path)
    {
        Scene.Pointer(path, true);
        Scene.Pointer(path, false);
    }

    // Holds an Input Manager button down for the given frames, then releases it for one.
    public static void Press(string button, int frames = 1)
    {
        Input.SetButton(button, true);
        PlayerLoop.Run(frames);
        Input.SetButton(button, false);
        PlayerLoop.RunFrame();
    }
}
