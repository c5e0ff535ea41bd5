/*
 * Turns a compact serializable record of a critical back into a Critical by implicit conversion.
 * The blueprint is looked up by id in Main.vault, the part int is cast to Critical.MechPart, the
 * flags and custom values are copied across, and a null input gives null.
 */
using System;

[Serializable]
public class CriticalMini
{
    public int id;
    public int mechPart;
    public bool customFlag1;
    public bool customFlag2;
    public bool customFlag3;
    public int customInt1;
    public float customFloat1;
    public float customFloat2;

    public static implicit operator Critical(CriticalMini cm)
    {
        if (cm != null)
        {
            Critical c = new Critical();
            c.blueprint = Main.vault.GetFromID(cm.id);
            c.mechPart = (Critical.MechPart)cm.mechPart;
            c.customFlag1 = cm.customFlag1;
            c.customFlag2 = cm.customFlag2;
            c.customFlag3 = cm.customFlag3;
            c.customInt1 = cm.customInt1;
            c.customFloat1 = cm.customFloat1;
            c.customFloat2 = cm.customFloat2;
            return c;
        }
        return null;
    }
}
