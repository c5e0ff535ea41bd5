using System.Collections.Generic;
using UnityEngine;

public class Vault
{
    /// <summary>
    /// Keyed by item id. SortedList iterates in ascending id order, and the "first match" lookups
    /// below rely on that order.
    /// </summary>
    private SortedList<int, CriticalBlueprint> _stockpile;
    private CriticalBlueprint _laserType;
    private CriticalBlueprint _ppcType;
    private CriticalBlueprint _gaussType;
    private CriticalBlueprint _cannonType;
    private CriticalBlueprint _missileType;

    public SortedList<int, CriticalBlueprint> stockpile
    {
        get
        {
            if (_stockpile == null)
            {
                _stockpile = new SortedList<int, CriticalBlueprint>();
            }
            return _stockpile;
        }
    }
    /// <summary>
    /// Force new weapon graphics.
    /// </summary>
    public void RecacheWeaponGraphics()
    {
        foreach (KeyValuePair<int, CriticalBlueprint> kvp in stockpile)
        {
            // Entries without a definition or a flyout are skipped.
            if (kvp.Value.weaponDfn != null && kvp.Value.weaponDfn.flyout != null)
            {
                kvp.Value.weaponDfn.flyout.ResetCachedFX();      // reset cached graphics
            }
        }
    }

    /// <summary>
    /// Lookup a specific item in the vault, by its guid.
    /// </summary>
    public CriticalBlueprint GetFromID(int id)
    {
        CriticalBlueprint item = null;
        // A missing id leaves item at its default, so the caller gets null.
        stockpile.TryGetValue(id, out item);
        return item;
    }

    /// <summary>
    /// Refer to the game's specific laser instance. This is really terrible.
    /// </summary>
    public CriticalBlueprint laserType
    {
        get
        {
            // A found entry is cached, so later changes to the stockpile are not seen. A null
            // result is looked up again on the next access.
            if (_laserType == null)
            {
                int index = 0;
                // index counts every entry, not only lasers. So only the seventh entry in id order
                // is taken, and only when it is a laser. Otherwise the result stays null and the
                // scan repeats on every access.
                foreach (KeyValuePair<int, CriticalBlueprint> kvp in stockpile)
                {
                    if (kvp.Value.specificType == CriticalBlueprint.SpecificType.Laser && index == 6)
                    {
                        _laserType = kvp.Value;
                        break;
                    }
                    ++index;
                }
            }
            return _laserType;
        }
    }

    /// <summary>
    /// Refer to the game's first particle cannon instance. This is really terrible.
    /// </summary>
    public CriticalBlueprint ppcType
    {
        get
        {
            if (_ppcType == null)
            {
                // Takes the particle cannon with the lowest id.
                foreach (KeyValuePair<int, CriticalBlueprint> kvp in stockpile)
                {
                    if (kvp.Value.specificType == CriticalBlueprint.SpecificType.ParticleCannon)
                    {
                        _ppcType = kvp.Value;
                        break;
                    }
                }
            }
            return _ppcType;
        }
    }

    /// <summary>
    /// Refer to the game's specific gauss rifle instance. This is really terrible.
    /// </summary>
    public CriticalBlueprint gaussType
    {
        get
        {
            if (_gaussType == null)
            {
                foreach (KeyValuePair<int, CriticalBlueprint> kvp in stockpile)
                {
                    // weaponDfn is read for every gauss-type entry, so those entries need it set.
                    if (kvp.Value.specificType == CriticalBlueprint.SpecificType.GaussCannon && kvp.Value.weaponDfn.codename == "GaussRifle")
                    {
                        _gaussType = kvp.Value;
                        break;
                    }
                }
            }
            return _gaussType;
        }
    }

    /// <summary>
    /// Refer to the game's specific UAC20 instance. This is really terrible.
    /// </summary>
    public CriticalBlueprint cannonType
    {
        get
        {
            if (_cannonType == null)
            {
                foreach (KeyValuePair<int, CriticalBlueprint> kvp in stockpile)
                {
                    if (kvp.Value.specificType == CriticalBlueprint.SpecificType.BulletCannon && kvp.Value.weaponDfn.codename == "UltraAC20")
                    {
                        _cannonType = kvp.Value;
                        break;
                    }
                }
            }
            return _cannonType;
        }
    }

    /// <summary>
    /// Refer to the game's specific LRM5 instance. This is really terrible.
    /// </summary>
    public CriticalBlueprint missileType
    {
        get
        {
            if (_missileType == null)
            {
                foreach (KeyValuePair<int, CriticalBlueprint> kvp in stockpile)
                {
                    if (kvp.Value.specificType == CriticalBlueprint.SpecificType.MissileLauncher && kvp.Value.weaponDfn.codename == "LRM5")
                    {
                        _missileType = kvp.Value;
                        break;
                    }
                }
            }
            return _missileType;
        }
    }
}
