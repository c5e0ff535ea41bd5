/*
 * Rebuilds a Variant from a compact serializable record holding a chassis, critical items, armor
 * tonnage and per-location armor pairs. The implicit conversion creates a Variant from the chassis
 * and replaces its criticals with the converted saved items. It then copies each stored armor pair
 * into the variant's armor map and assigns the leftover armor points to the None location.
 */
using System;
using static Mech;
using UnityEngine;
using UnityEngine.UI;

[Serializable]
public class VariantMini
{
    public string name;
    public Chassis chassis;
    public CriticalMini[] criticals;
    public float armorTons;
    /// <summary>
    /// Per-location armor; a null field leaves that location out of the variant's armor map.
    /// </summary>
    public FloatPair armorHead;
    public FloatPair armorTorsoC;
    public FloatPair armorTorsoC_B;
    public FloatPair armorTorsoL;
    public FloatPair armorTorsoL_B;
    public FloatPair armorTorsoR;
    public FloatPair armorTorsoR_B;
    public FloatPair armorArmL;
    public FloatPair armorLegL;
    public FloatPair armorArmR;
    public FloatPair armorLegR;

    /// <summary>
    /// A null record converts to null rather than to an empty variant.
    /// </summary>
    public static implicit operator Variant(VariantMini vm)
    {
        if (vm != null)
        {
            Variant variant = new Variant(vm.chassis, false);
            // Empties the list the constructor produced before the saved criticals are applied.
            variant.criticals.Clear();
            foreach (CriticalMini cm in vm.criticals)
            {
                // Each CriticalMini converts implicitly to a Critical, and its owner is set to
                // this variant before its setup hook runs.
                Critical c = cm;
                c.ownerForced = variant;
                c.SpecificItemSetup_OnAddToVariant(variant);
            }
            variant.armorTons = vm.armorTons;
            if (vm.armorHead != null)
            {
                variant.armor.Add(Critical.ArmorPointLocation.Head, vm.armorHead);
            }
            if (vm.armorTorsoC != null)
            {
                variant.armor.Add(Critical.ArmorPointLocation.TorsoC, vm.armorTorsoC);
            }
            if (vm.armorTorsoC_B != null)
            {
                variant.armor.Add(Critical.ArmorPointLocation.TorsoC_B, vm.armorTorsoC_B);
            }
            if (vm.armorTorsoL != null)
            {
                variant.armor.Add(Critical.ArmorPointLocation.TorsoL, vm.armorTorsoL);
            }
            if (vm.armorTorsoL_B != null)
            {
                variant.armor.Add(Critical.ArmorPointLocation.TorsoL_B, vm.armorTorsoL_B);
            }
            if (vm.armorTorsoR != null)
            {
                variant.armor.Add(Critical.ArmorPointLocation.TorsoR, vm.armorTorsoR);
            }
            if (vm.armorTorsoR_B != null)
            {
                variant.armor.Add(Critical.ArmorPointLocation.TorsoR_B, vm.armorTorsoR_B);
            }
            if (vm.armorArmL != null)
            {
                variant.armor.Add(Critical.ArmorPointLocation.ArmL, vm.armorArmL);
            }
            if (vm.armorLegL != null)
            {
                variant.armor.Add(Critical.ArmorPointLocation.LegL, vm.armorLegL);
            }
            if (vm.armorArmR != null)
            {
                variant.armor.Add(Critical.ArmorPointLocation.ArmR, vm.armorArmR);
            }
            if (vm.armorLegR != null)
            {
                variant.armor.Add(Critical.ArmorPointLocation.LegR, vm.armorLegR);
            }
            // The None location gets the unassigned points: with armorPoints 200, Head total 18
            // and TorsoC total 40, it is set to 200 − 58 = 142.
            variant.SetArmor_Total(Critical.ArmorPointLocation.None, variant.armorPoints - System.Linq.Enumerable.Sum(variant.armor, p => p.Key == Critical.ArmorPointLocation.None ? 0f : p.Value.total));
            return variant;
        }
        return null;
    }
}
