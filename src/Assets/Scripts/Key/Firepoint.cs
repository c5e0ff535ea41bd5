/*
 * Marks a fire point on an owner. When destroyed, it removes itself from a Mech owner's five
 * fire-point lists and from any of that Mech's weapons that point at it, so none keep a reference
 * to a destroyed object.
 */
using UnityEngine;

public class Firepoint : MonoBehaviour
{
    public object owner;
    public Critical.MechPart part;

    public float share;
    public float radius;

    public Transform gun;

    void Start()
    {
        gun = this.transform;
    }

    /// <summary>
    /// Null both when there is no owner and when the owner is not a Mech.
    /// </summary>
    public Mech mechOwner
    {
        get
        {
            if(owner != null)
            {
                if(owner is Mech)
                {
                    return owner as Mech;
                }
                else
                {
                    return null;
                }
            }

            return null;
        }
    }

    void OnDestroy()
    {
        if(mechOwner != null)
        {
            mechOwner.firePoints_armL.Remove(this);
            mechOwner.firePoints_armR.Remove(this);
            mechOwner.firePoints_TorC.Remove(this);
            mechOwner.firePoints_TorR.Remove(this);
            mechOwner.firePoints_TorL.Remove(this);

            foreach(Weapon w in mechOwner.weapons.Values)
            {
                if(w.firePoint == this)
                {
                    w.firePoint = null;
                }
            }
        }
    }
}
