/*
 * One equipment sheet row: weight, slot counts per location, and generic custom columns, which the
 * named properties reinterpret according to the item's kind. criticalType follows from
 * specificType alone, and placementType follows from the slot columns. CriticalsNeeded uses
 * placementType to choose between the sheet's total and a sum over the requested locations.
 * ammoTypesUsed looks up its ammo row in Main.vault on first use and keeps the list once one is
 * found.
 */
using System.Collections.Generic;
using UnityEngine;

public class CriticalBlueprint
{
    public enum SpecificType { None, Laser, ParticleCannon, GaussCannon, BulletCannon, MissileLauncher, PlasmaCannon, Ammo, HeatSink, Engine, Gyro, LifeSupport, Sensors, Cockpit, Actuator, MASC, BAP, JumpJet, ModularArmor, ModularInternal }
    public enum CriticalType { Weapon, Equipment, Ammo }
    public enum Tech { Sphere, Clan }
    public enum PlacementType { Free, Fixed, SemiFixed }
    public enum EngineFamily { Std, XL, XXL, Light, Comp, ICE, Cell, Fis }
    public enum GyroFamily { Std, Comp, XL, HDuty }

    public int id;
    public string name;
    public string displayName;
    public string ingameNotes;
    public SpecificType specificType;
    public Tech tech;

    public int critsAny;
    public int critsHd;
    public int critsCT;
    public int critsLT;
    public int critsRT;
    public int critsLA;
    public int critsRA;
    public int critsLL;
    public int critsRL;

    public int customInt1;
    public int customInt2;
    public int customInt3;
    public int customInt4;
    public int customInt5;
    public int customInt6;
    public int date;
    public int version;

    public float weight;
    public float customFloat1;
    public float customFloat2;
    public float customFloat3;
    public float customFloat4;
    public float customFloat5;
    public float customFloat6;
    public float customFloat7;
    public float customFloat8;
    public float customFloat9;
    public float customFloat10;
    public float recoil;
    public float impactForce;

    public string complexInt1;
    public string complexInt2;

    public ZBallistic weaponDfn;

    /// <summary>
    /// Only the six weapon kinds and Ammo are singled out; every other kind, None included, counts
    /// as Equipment.
    /// </summary>
    public CriticalType criticalType
    {
        get
        {
            switch (specificType)
            {
                case SpecificType.Laser:
                case SpecificType.ParticleCannon:
                case SpecificType.GaussCannon:
                case SpecificType.BulletCannon:
                case SpecificType.MissileLauncher:
                case SpecificType.PlasmaCannon:
                    return CriticalType.Weapon;
                case SpecificType.Ammo:
                    return CriticalType.Ammo;
            }
            return CriticalType.Equipment;
        }
    }

    // Items the sheet gives per-location slots (or no slots at all) sit in fixed places; the rest go where the player puts them.
    public PlacementType placementType
    {
        // Examples: critsAny 3 with no per-location slots gives Free; critsCT 2 gives Fixed
        // whatever critsAny is; all slot columns 0 gives Fixed.
        get { return critsHd + critsCT + critsLT + critsRT + critsLA + critsRA + critsLL + critsRL > 0 || critsAny == 0 ? PlacementType.Fixed : PlacementType.Free; }
    }

    public bool isSplitModularCustomizable
    {
        // True only for modular armour or internal structure that takes slots anywhere.
        get { return (specificType == SpecificType.ModularArmor || specificType == SpecificType.ModularInternal) && critsAny > 0; }
    }

    // Sheet columns by item kind: Float2 heat (negative cooling for heat sinks), Float5 recycle seconds,
    // Int3 projectiles per shot (engines: heat sinks included), complexInt2 ammo id / engine or gyro family / laser colour (RRGGBB).
    public float coolingValue
    {
        get { return customFloat2; }
        set { customFloat2 = value; }
    }

    public float projectileBasedRecycleType { get { return customFloat5; } }

    public int projectilesPerShot { get { return customInt3; } }

    /// <summary>
    /// This reads the same customInt3 column as projectilesPerShot; which name applies depends on
    /// the item's kind.
    /// </summary>
    public int engineHeatsinkCount { get { return customInt3; } }

    public float armorTonMultiplier { get { return customFloat1; } }

    public EngineFamily engineFamily
    {
        get
        {
            EngineFamily f;
            // A failed parse, for example an empty or unknown value, leaves the default, the first
            // member Std. Case is ignored.
            System.Enum.TryParse(complexInt2, true, out f);
            return f;
        }
    }

    public GyroFamily gyroFamily
    {
        get
        {
            GyroFamily f;
            System.Enum.TryParse(complexInt2, true, out f);
            return f;
        }
    }

    public Color laserColor
    {
        get
        {
            int rgb;
            // complexInt2 is read as hex, so "00FF80" gives (0, 1, 0.502). A value that fails to
            // parse gives red, and bits above the low 24 are masked away.
            if (!int.TryParse(complexInt2, System.Globalization.NumberStyles.HexNumber, null, out rgb))
            {
                return Color.red;
            }
            return new Color((rgb >> 16 & 255) / 255f, (rgb >> 8 & 255) / 255f, (rgb & 255) / 255f);
        }
    }

    public bool canSometimesUseAmmo
    {
        get { return specificType == SpecificType.GaussCannon || specificType == SpecificType.BulletCannon || specificType == SpecificType.MissileLauncher; }
    }

    LinkedList<CriticalBlueprint> _ammoTypesUsed;
    public LinkedList<CriticalBlueprint> ammoTypesUsed
    {
        get
        {
            // Only the three ammo-capable kinds look anything up. If customInt2 names no Ammo row,
            // the field stays null and the lookup is repeated on every get.
            if (_ammoTypesUsed == null && canSometimesUseAmmo)
            {
                CriticalBlueprint ammo = Main.vault.GetFromID(customInt2);
                if (ammo != null && ammo.criticalType == CriticalType.Ammo)
                {
                    _ammoTypesUsed = new LinkedList<CriticalBlueprint>();
                    _ammoTypesUsed.AddLast(ammo);
                }
            }
            return _ammoTypesUsed;
        }
    }

    // Slots this item takes in the given location(s); free items and whole-mech queries use the sheet's total.
    public int CriticalsNeeded(Critical.MechPart part, Variant v)
    {
        // Free items, or a part mask with no bits besides AutoFixed, take critsAny. Example: a
        // Fixed item with critsCT 3 and critsLT 1 asked for TorsoC|TorsoL needs 4.
        if (placementType != PlacementType.Fixed || (part & ~Critical.MechPart.AutoFixed) == 0)
        {
            return critsAny;
        }
        int n = 0;
        if ((part & Critical.MechPart.Head) != 0) n += critsHd;
        if ((part & Critical.MechPart.TorsoC) != 0) n += critsCT;
        if ((part & Critical.MechPart.TorsoL) != 0) n += critsLT;
        if ((part & Critical.MechPart.TorsoR) != 0) n += critsRT;
        if ((part & Critical.MechPart.ArmL) != 0) n += critsLA;
        if ((part & Critical.MechPart.ArmR) != 0) n += critsRA;
        if ((part & Critical.MechPart.LegL) != 0) n += critsLL;
        if ((part & Critical.MechPart.LegR) != 0) n += critsRL;
        return n;
    }

    public void NameFromWeaponDefCodename()
    {
        // weaponDfn must already be set. displayName simply repeats the codename.
        name = weaponDfn.codename;
        displayName = name;
    }
}
