/*
 * Serializable quick-start settings. LastChassisVariant reads Last<chassis>.json from the
 * persistent data folder, or builds the chassis's default variant when that file is absent.
 */
using System;
using System.IO;
using UnityEngine;

[Serializable]
public class QuickSettings
{
    public string mech3GameLocation;
    public string map;
    public Mech.Chassis chassis;
    public int team;
    public bool invertY;
    public float throttleAcc = 1;

    // The variant Main.LoadWorld saved last for this chassis, else the default one.
    public Variant LastChassisVariant()
    {
        string path = Application.persistentDataPath + "/Last" + chassis.ToString() + ".json";
        if (File.Exists(path))
        {
            // The JSON is read as a VariantMini and returned where a Variant is expected.
            return JsonUtility.FromJson<VariantMini>(File.ReadAllText(path));
        }
        return new Variant(chassis);
    }
}
