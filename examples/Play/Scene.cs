// The scene's objects with their inspector values, as the Unity scene holds them, on a work folder
// for Application.dataPath/persistentDataPath and the stand-in install stubs/mech3.
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Build fills these static handles, Program's "press" action invokes Main methods on main, and
/// Print reads all of them.
/// </summary>
public static class Scene
{
    public static Main main;
    public static NetBench netBench;
    public static MainUI mainUI;
    public static AllebexStuff dev;

    /// <summary>
    /// The world and mission arguments go straight into main.cWorld and main.cMap, so Build with no
    /// extra arguments sets up c1 with readerm1.
    /// </summary>
    public static void Build(string work, string world = "c1", string mission = "readerm1")
    {
        // Walks up from the base directory, trimming a trailing slash each time, until a folder
        // holding stubs/mech3 is found; the loop stops only then.
        string root = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs", "mech3"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
        // Both paths are set and their folders created before any component is added, so whatever
        // the components later read or write under them lands in the work folder.
        Application.dataPath = Path.Combine(work, "Data");
        Application.persistentDataPath = Path.Combine(work, "persistent");
        Directory.CreateDirectory(Application.dataPath);
        Directory.CreateDirectory(Application.persistentDataPath);
        PlayerLoop.Initialize();

        GameObject cam = new GameObject("Main Camera");
        // The tag lets Camera.main find this camera, which Print reads for the player's camera
        // position.
        cam.tag = "MainCamera";
        cam.AddComponent<Camera>();

        // Main, NetBench and NetWrapper share one GameObject, and main's fields are set right
        // after AddComponent, before any frame has run.
        GameObject game = new GameObject("Main");
        main = game.AddComponent<Main>();
        main.mech3GameLocation = Path.Combine(root, "stubs", "mech3");
        main.cWorld = world;
        main.cMap = mission;
        netBench = game.AddComponent<NetBench>();
        game.AddComponent<NetWrapper>();

        mainUI = new GameObject("MainUI").AddComponent<MainUI>();

        // The DEV tuning panel is a child of MainUI, so Pointer and Slide reach its parts by paths
        // such as "DEV tuning/invertY" through mainUI.transform.Find.
        dev = Child<AllebexStuff>(mainUI, "DEV tuning");
        dev.appliedTorsoTwist = Child<Slider>(dev, "appliedTorsoTwist");
        dev.torsoTwistMouseSens = Child<Slider>(dev, "torsoTwistMouseSens");
        dev.inputTorsoTwist = Child<Slider>(dev, "inputTorsoTwist");
        // One chained assignment gives all three sliders a maximum of 20.
        dev.appliedTorsoTwist.maxValue = dev.torsoTwistMouseSens.maxValue = dev.inputTorsoTwist.maxValue = 20;
        dev.invertY = Child<Toggle>(dev, "invertY");
        dev.appliedTorsoTwistText = Child<Text>(dev, "appliedTorsoTwistText");
        dev.torsoTwistMouseSensText = Child<Text>(dev, "torsoTwistMouseSensText");
        dev.inputTorsoTwistText = Child<Text>(dev, "inputTorsoTwistText");
        dev.InvertY = Child<Text>(dev, "InvertY");
    }

    /// <summary>
    /// Makes a GameObject with the given name under the parent and returns the new component; that
    /// name is the path segment Pointer and Slide look up.
    /// </summary>
    static T Child<T>(Component parent, string name) where T : Component
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent.transform);
        return go.AddComponent<T>();
    }

    // The host's uGUI part (Unity's EventSystem) on the object at a path under the UI root: the pointer down, or the pointer up
    // with the click (a Button's onClick, a Toggle flipped), or a Slider dragged to a value.
    public static void Pointer(string path, bool down)
    {
        // Transform.Find returns null for an unknown path, so a wrong path throws here.
        GameObject go = mainUI.transform.Find(path).gameObject;
        if (down)
        {
            // Every down handler on the object gets its own empty PointerEventData, and nothing
            // else happens on a down.
            foreach (IPointerDownHandler h in go.GetComponents<IPointerDownHandler>()) h.OnPointerDown(new PointerEventData());
            return;
        }
        foreach (IPointerUpHandler h in go.GetComponents<IPointerUpHandler>()) h.OnPointerUp(new PointerEventData());
        // The up handlers run first, then the click; an object carrying both a Button and a Toggle
        // gets both the onClick and the flip.
        Button b = go.GetComponent<Button>();
        Toggle t = go.GetComponent<Toggle>();
        if (b != null) b.onClick.Invoke();
        if (t != null) t.isOn = !t.isOn;
    }

    public static void Slide(string path, float value)
    {
        // The value is set directly in one step, with no intermediate values along the way.
        mainUI.transform.Find(path).GetComponent<Slider>().value = value;
    }

    public static void Print(int frame)
    {
        // The header line shows "off" for the net mode whenever NetBench is not running.
        Console.WriteLine("frame " + frame + " t=" + Time.time.ToString("0.00") + " net=" + (netBench.running ? netBench.mode.ToString() : "off") + " stage=" + mainUI.stage);
        Console.WriteLine("  DEV appliedTorsoTwist=" + Main.appliedTorsoTwist + " torsoTwistMouseSens=" + Main.torsoTwistMouseSens + " throttleAcc=" + Main.throttleAcc + " invertY=" + Main.invertY);
        MainUI.MechLab lab = mainUI.mechLab;
        // With no mech lab open, the armour and diagram lines are skipped.
        if (lab != null)
        {
            MechlabArmorUI a = lab.armorUI;
            // For each of the eleven armour sliders, the location name comes from a sibling Text
            // named "Location" under the slider's parent, and a slider named "Rear" is marked
            // rear.
            Console.WriteLine("  armour " + a.armorTonsLabel.text + ", " + a.armorPointsLabel.text + ", unassigned " + a.unassignedPoints.text + ":" + string.Concat(new[] { a.head, a.torsoLeft, a.torsoLeftB,
                a.torsoCenter, a.torsoCenterB, a.torsoRight, a.torsoRightB, a.armLeft, a.armRight, a.legLeft, a.legRight }.Select(s => " " + s.transform.parent.Find("Location").GetComponent<Text>().text + (s.name == "Rear" ? " rear " : " ") + s.valueLabel.text + "/" + s.maxValue)));
            // For each diagram column, every item prints its label text, its top offset as the
            // negated anchored y, and its height.
            foreach (var c in lab.diagram.columns) Console.WriteLine("  " + c.Key + ":" + string.Concat(c.Value.Cast<RectTransform>().Select(i => " " + i.Find("Label").GetComponent<Text>().text + "@" + -i.anchoredPosition.y + "+" + i.rect.height)));
        }
        // Before a world is loaded, only the header and lab lines are printed.
        if (main.world == null) return;
        Mech p = main.playerMech;
        // The cursor position is appended only while the torso twist is locked.
        if (p != null) Console.WriteLine("  player power=" + p.power + " throttle=" + p.mNode.speedTarget.ToString("0.0") + " masc=" + p.mascEngaged + " top=" + p.mNode.topForwardSpeed.ToString("0.0")
            + " fuel=" + p.jumpjetFuel.ToString("0.00") + " air=" + p.mNode.airborne + " dir=" + p.mNode.nodeDirection.ToString("0") + " twist=" + p.torsoTwist + " lock=" + p.torsoTwistLock
            + " cam=" + p.cameraMode + " at " + Camera.main.transform.position + " timeScale=" + Time.timeScale + (p.torsoTwistLock ? " cursor=" + MouseWrapper.GetMouseOSPosition() : ""));
        // Iterates a ToList snapshot of the mechs, and null entries are skipped.
        foreach (Mech m in main.mechs.ToList())
        {
            if (m == null) continue;
            Console.WriteLine("  " + m.chassis + " " + m.controlMode + " pos=" + m.mNode.transform.position + " speed=" + m.mNode.speed.ToString("0.0")
                + " heat=" + m.heat.ToString("0.0") + (m.power ? "" : " off") + " " + m.state + (m.path != null ? " path=" + m.path.currentPath.Count : "") + " target=" + (m.targetMech != null ? m.targetMech.chassis.ToString() : "-"));
        }
    }
}
