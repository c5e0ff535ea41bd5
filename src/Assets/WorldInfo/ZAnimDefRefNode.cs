// Marks a world node as part of an anim definition, so hits and targeting reach that AnimDef.
using UnityEngine;

public class ZAnimDefRefNode : MonoBehaviour
{
    public AnimDef parentAnimDef { get; set; }

    /// <summary>
    /// Adds at most one ref node per AnimDef to a GameObject. Repeat calls with the same def change
    /// nothing.
    /// </summary>
    public static void AddRef(GameObject go, AnimDef def)
    {
        foreach (ZAnimDefRefNode r in go.GetComponents<ZAnimDefRefNode>())
        {
            if (r.parentAnimDef == def)
            {
                return;
            }
        }
        go.AddComponent<ZAnimDefRefNode>().parentAnimDef = def;
    }
}
