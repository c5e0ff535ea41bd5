/*
 * Checks the equipment catalogue and the variant and mechlab rules against what Game.Boot loads
 * into Main.vault. Each test boots first, builds a fresh Variant for a chassis (ClanVariant where
 * the heat-sink type matters), and changes it through Critical.Add or by setting a critical's
 * owner to null. It then asserts free slots, placement, weights and armour points. The last two
 * tests write or delete the per-chassis JSON file in Application.persistentDataPath and read the
 * result back through QuickSettings.LastChassisVariant.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// The equipment catalogue, variants and mechlab rules, through Main's own loading and the Variant/Critical code.
public class MechlabTests
{
    /// <summary>
    /// Chassis whose default variant is expected to carry heat-sink blueprint 502 instead of 500.
    /// ClanVariant takes the first of these that has a definition.
    /// </summary>
    static readonly Mech.Chassis[] clanChassis = { Mech.Chassis.Madcat, Mech.Chassis.Puma, Mech.Chassis.Shadowcat, Mech.Chassis.Supernova, Mech.Chassis.Thor, Mech.Chassis.Vulture };

    /// <summary>
    /// Each test calls this first, so Main.vault and Main.classicVault are filled before any
    /// blueprint lookup.
    /// </summary>
    static void Boot()
    {
        Game.Boot();
    }

    static Mech.Chassis[] ChassisWithDefinitions()
    {
        // Every chassis value except Last for which Mech.GetMechDFN returns a definition. The
        // NotEmpty assert fails the calling test at once, so a loop over the result cannot pass on
        // an empty array.
        Mech.Chassis[] all = ((Mech.Chassis[])Enum.GetValues(typeof(Mech.Chassis))).Where(c => c != Mech.Chassis.Last && Mech.GetMechDFN(c) != null).ToArray();
        Assert.NotEmpty(all);
        return all;
    }

    static Variant ClanVariant()
    {
        // First throws if no clan chassis has a definition, so tests that need the 502 heat-sink
        // type fail instead of running on another chassis.
        Mech.Chassis chassis = ChassisWithDefinitions().First(c => clanChassis.Contains(c));
        return new Variant(chassis);
    }

    static Critical Find(Variant v, int id)
    {
        // Returns the first critical of that blueprint id, or null. With several criticals of one
        // id, such as heat sinks, only the first is returned.
        return v.criticals.FirstOrDefault(c => c.blueprint.id == id);
    }

    static float ArmourSum(Variant v)
    {
        // Compared against armorPoints, which the tests expect at 16 per armour ton (8 tons give
        // 128, 8.5 give 136, 4 give 64).
        return v.armor.Values.Sum(p => p.total);
    }

    [Fact]
    public void CatalogueLoadsIntoTheVault()
    {
        Boot();

        // Range(522, 16) yields ids 522 to 537, so 24 ids in all must resolve.
        foreach (int id in new[] { 500, 502, 507, 513, 517, 518, 519, 602 }.Concat(Enumerable.Range(522, 16)))
        {
            Assert.NotNull(Main.vault.GetFromID(id));
        }
        // Blueprint 507 is the engine, placed as Fixed; blueprint 502 is a freely placed heat sink
        // with cooling value 2.
        CriticalBlueprint engine = Main.vault.GetFromID(507);
        Assert.Equal(CriticalBlueprint.SpecificType.Engine, engine.specificType);
        Assert.Equal(CriticalBlueprint.PlacementType.Fixed, engine.placementType);
        Assert.Equal("Fixed, centre torso; weight by rating", engine.ingameNotes);
        Assert.Equal(2f, Main.vault.GetFromID(502).coolingValue);
        Assert.Equal(CriticalBlueprint.PlacementType.Free, Main.vault.GetFromID(502).placementType);

        CriticalBlueprint lrm = Main.vault.GetFromID(104);
        Assert.Equal(CriticalBlueprint.CriticalType.Weapon, lrm.criticalType);
        Assert.Equal(5, lrm.weaponDfn.salvo.count);
        // 1/3.5 is about 0.2857, compared to four decimal places.
        Assert.Equal(1f / 3.5f, lrm.weaponDfn.fire_rate, 4);
        // Assert.Same requires the loaded weapon to share the classic vault's flyout and fire
        // objects by reference, not hold equal copies.
        Assert.Same(Main.classicVault.missileType.weaponDfn.flyout, lrm.weaponDfn.flyout);
        Assert.Same(Main.vault.GetFromID(202), lrm.ammoTypesUsed.First.Value);
        Assert.NotNull(Main.vault.GetFromID(100).weaponDfn.beam);
        Assert.Same(Main.classicVault.ppcType.weaponDfn.fire, Main.vault.GetFromID(101).weaponDfn.fire);
        // A weapon without ammo has a null ammoTypesUsed, not an empty list.
        Assert.Null(Main.vault.GetFromID(100).ammoTypesUsed);
    }

    [Fact]
    public void DefaultVariantHoldsVitalItemsEngineHeatSinksAndArmour()
    {
        Boot();
        foreach (Mech.Chassis chassis in ChassisWithDefinitions())
        {
            Variant v = new Variant(chassis);

            // Every id checked in the catalogue test except 500 (the other heat-sink type), 528
            // and 529. 528 must be absent and 529 is not checked either way.
            foreach (int id in new[] { 507, 513, 517, 518, 519, 602 }.Concat(Enumerable.Range(522, 16)).Except(new[] { 528, 529 }))
            {
                Assert.NotNull(Find(v, id));
            }
            Assert.Null(Find(v, 528));
            // With no location given, the engine lands as AutoFixed in the centre torso, and the
            // variant's engine and gyro fields point at those same criticals.
            Assert.Equal(Critical.MechPart.AutoFixed | Critical.MechPart.TorsoC, Find(v, 507).mechPart);
            Assert.Same(Find(v, 507), v.engine);
            Assert.Same(Find(v, 513), v.gyro);
            // A rating of 250 gives a 12.5-ton engine and a 3-ton gyro.
            Assert.Equal(250, v.engine.engineRate);
            Assert.Equal(12.5f, v.engine.weight);
            Assert.Equal(3f, v.gyro.weight);

            // Clan chassis get heat sink 502, all others 500. In both cases there are exactly ten,
            // all held in the engine and taking no slots.
            int heatSinkId = clanChassis.Contains(chassis) ? 502 : 500;
            Critical[] heatSinks = v.criticals.Where(c => c.blueprint.specificType == CriticalBlueprint.SpecificType.HeatSink).ToArray();
            Assert.Equal(10, heatSinks.Length);
            Assert.All(heatSinks, c => Assert.True(c.engineStoredHeatsink && c.blueprint.id == heatSinkId && c.criticals == 0));

            // Free slots left by the default fit: one in the head, two in the centre torso, nine
            // in the left arm, two in the right leg.
            Assert.Equal(1, Critical.AvailableCriticalSpace(v, Critical.MechPart.Head));
            Assert.Equal(2, Critical.AvailableCriticalSpace(v, Critical.MechPart.TorsoC));
            Assert.Equal(9, Critical.AvailableCriticalSpace(v, Critical.MechPart.ArmL));
            Assert.Equal(2, Critical.AvailableCriticalSpace(v, Critical.MechPart.LegR));

            Assert.Equal(8f, v.armorTons);
            Assert.Equal(128, v.armorPoints);
            Assert.Equal(128f, ArmourSum(v));
            // Head armour is the smaller of 9 and three times the head's internals; for example, 4
            // internals give min(9, 12) = 9.
            Assert.Equal(Math.Min(9, 3 * v.GetInternals_Total(Critical.MechPart.Head)), v.GetArmor_Total(Critical.ArmorPointLocation.Head));
            Assert.True(v.GetArmor_Total(Critical.ArmorPointLocation.TorsoC) > 0);
            Assert.Equal(0f, v.GetArmor_Total(Critical.ArmorPointLocation.TorsoC_B));
        }
    }

    [Fact]
    public void AddingAndRemovingFollowsSlotAndPlacementRules()
    {
        Boot();
        Variant v = ClanVariant();
        CriticalBlueprint laser = Main.vault.GetFromID(100);

        // A non-fixed item is refused when no location is given, and also in a location it may not
        // go (the left leg here).
        Assert.Null(Critical.Add(v, laser));
        Assert.Null(Critical.Add(v, laser, Critical.MechPart.LegL));

        // The left arm had 9 free slots, so the item taking 8 leaves 1. Item 102 then does not
        // fit, 201 fills the last slot, and the arm is full for the laser.
        Critical cannon = Critical.Add(v, Main.vault.GetFromID(103), Critical.MechPart.ArmL);
        Assert.NotNull(cannon);
        Assert.Equal(1, Critical.AvailableCriticalSpace(v, Critical.MechPart.ArmL));
        Assert.Null(Critical.Add(v, Main.vault.GetFromID(102), Critical.MechPart.ArmL));
        Assert.NotNull(Critical.Add(v, Main.vault.GetFromID(201), Critical.MechPart.ArmL));
        Assert.Null(Critical.Add(v, laser, Critical.MechPart.ArmL));

        // Clearing owner takes the critical out of the variant. Only 201's single slot stays used:
        // 9 − 1 = 8 free.
        cannon.owner = null;
        Assert.DoesNotContain(cannon, v.criticals);
        Assert.Equal(8, Critical.AvailableCriticalSpace(v, Critical.MechPart.ArmL));
        Assert.NotNull(Critical.Add(v, Main.vault.GetFromID(102), Critical.MechPart.ArmL));
    }

    [Fact]
    public void OneGyroAndOneHeatSinkTypeAreAllowed()
    {
        Boot();
        Variant v = ClanVariant();

        // The engine is removed first. A second gyro is refused while one is fitted and accepted
        // once it is removed; the engine is then re-added without a location and the result is not
        // checked.
        Find(v, 507).owner = null;
        Assert.Null(Critical.Add(v, Main.vault.GetFromID(513)));
        v.gyro.owner = null;
        Assert.NotNull(Critical.Add(v, Main.vault.GetFromID(513)));
        Critical.Add(v, Main.vault.GetFromID(507));

        // While only engine heat sinks exist, another type replaces them; once a free one is fitted, other types are refused.
        Critical single = Critical.Add(v, Main.vault.GetFromID(500), Critical.MechPart.TorsoL);
        // Blueprint 500 is accepted, and every heat sink on the variant is then 500. The engine's
        // 502 sinks were replaced rather than joined.
        Assert.NotNull(single);
        Assert.All(v.criticals.Where(c => c.blueprint.specificType == CriticalBlueprint.SpecificType.HeatSink), c => Assert.Equal(500, c.blueprint.id));
        // With a free 500 heat sink fitted, the other type is refused. The left torso still shows
        // 11 free slots, so the refusal took no slot.
        Assert.Null(Critical.Add(v, Main.vault.GetFromID(502), Critical.MechPart.TorsoL));
        Assert.Equal(11, Critical.AvailableCriticalSpace(v, Critical.MechPart.TorsoL));
    }

    [Fact]
    public void EngineRatingSetsWeightAndEngineHeatSinks()
    {
        Boot();
        Variant v = ClanVariant();

        // Removing the engine clears v.engine and removes every heat sink with it, including the
        // ones it held.
        Find(v, 507).owner = null;
        Assert.Null(v.engine);
        Assert.DoesNotContain(v.criticals, c => c.blueprint.specificType == CriticalBlueprint.SpecificType.HeatSink);

        // Blueprint 508 (the XL engine) added without a location spans the centre and both side
        // torsos, leaving 10 free slots in the left torso.
        Critical xl = Critical.Add(v, Main.vault.GetFromID(508));
        Assert.NotNull(xl);
        Assert.Same(xl, v.engine);
        Assert.Equal(Critical.MechPart.AutoFixed | Critical.MechPart.TorsoC | Critical.MechPart.TorsoL | Critical.MechPart.TorsoR, xl.mechPart);
        Assert.Equal(10, Critical.AvailableCriticalSpace(v, Critical.MechPart.TorsoL));
        // The rating is twice the tonnage. Engine and gyro weights are read from the engines table
        // row for that rating: the XL column for the engine, the Gyro column for the gyro.
        Assert.Equal(v.tonnage * 2, xl.engineRate);
        EnginesReader.Row row = Main.engines.Find_Rate(xl.engineRate);
        Assert.Equal(row.XL, xl.weight);
        Assert.Equal(row.Gyro, v.gyro.weight);

        // Below rating 250 the engine holds rating/25 heat sinks; the rest of its 10 take centre torso slots.
        int stored = xl.engineRate / 25;
        // For example, a 60-ton chassis gives rating 120 and 120 / 25 = 4 stored sinks (integer
        // division), so 6 take centre torso slots.
        Assert.Equal(stored, v.criticals.Count(c => c.engineStoredHeatsink));
        Assert.Equal(10 - stored, v.criticals.Count(c => c.foulEngineHeatSink && c.mechPart == Critical.MechPart.TorsoC));

        // Setting the rating recomputes the weights at once: at 250 the XL engine weighs 6.5 tons,
        // the gyro 3, all ten sinks move into the engine, and 2 centre torso slots are free again.
        xl.engineRate = 250;
        Assert.Equal(6.5f, xl.weight);
        Assert.Equal(3f, v.gyro.weight);
        Assert.Equal(10, v.criticals.Count(c => c.engineStoredHeatsink));
        Assert.Equal(2, Critical.AvailableCriticalSpace(v, Critical.MechPart.TorsoC));
    }

    [Fact]
    public void FixedItemIsRefusedWhenOneOfItsLocationsIsFull()
    {
        Boot();
        Variant v = ClanVariant();
        // With the engine removed, six 502 heat sinks fill the left torso and a seventh is
        // refused.
        Find(v, 507).owner = null;
        for (int i = 0; i < 6; i++)
        {
            Assert.NotNull(Critical.Add(v, Main.vault.GetFromID(502), Critical.MechPart.TorsoL));
        }
        Assert.Null(Critical.Add(v, Main.vault.GetFromID(502), Critical.MechPart.TorsoL));

        // The XL engine also needs left torso slots, so it is refused. The standard engine, which
        // needs only the centre torso, fits.
        Assert.Null(Critical.Add(v, Main.vault.GetFromID(508)));
        Assert.NotNull(Critical.Add(v, Main.vault.GetFromID(507)));
    }

    [Fact]
    public void ArmourMovesBetweenPoolAndLocations()
    {
        Boot();
        Variant v = ClanVariant();
        float pool = v.GetArmor_Total(Critical.ArmorPointLocation.None);
        float head = v.GetArmor_Total(Critical.ArmorPointLocation.Head);

        // Half a ton more gives 136 points, and the 8 extra points go into the unassigned pool
        // (location None).
        v.armorTons = 8.5f;
        Assert.Equal(136, v.armorPoints);
        Assert.Equal(pool + 8, v.GetArmor_Total(Critical.ArmorPointLocation.None));

        // A value above the head's maximum is refused outright rather than clamped, so the head
        // keeps its earlier points.
        v.SetArmor_Total(Critical.ArmorPointLocation.Head, v.MaxAllowedArmorPoints(Critical.ArmorPointLocation.Head) + 1);
        Assert.Equal(head, v.GetArmor_Total(Critical.ArmorPointLocation.Head));

        // Lowering the tons empties the pool first, then takes points from the locations.
        v.armorTons = 4f;
        // At 4 tons only 64 points remain, and the pool is emptied.
        Assert.Equal(0f, v.GetArmor_Total(Critical.ArmorPointLocation.None));
        Assert.Equal(64f, ArmourSum(v));

        // Auto-distribute keeps the 64-point total, leaves the pool empty and gives the left torso
        // rear nothing.
        v.AutoDistributeArmorPoints();
        Assert.Equal(0f, v.GetArmor_Total(Critical.ArmorPointLocation.None));
        Assert.Equal(0f, v.GetArmor_Total(Critical.ArmorPointLocation.TorsoL_B));
        Assert.Equal(64f, ArmourSum(v));
    }

    [Fact]
    public void SavedVariantLoadsBackEqual()
    {
        Boot();
        Variant v = ClanVariant();
        // The variant gets item 104 and item 202 in the right arm and 9 armour tons. Four points
        // are then put on the rear centre torso and the same four taken off the pool.
        Critical.Add(v, Main.vault.GetFromID(104), Critical.MechPart.ArmR);
        Critical.Add(v, Main.vault.GetFromID(202), Critical.MechPart.ArmR);
        v.armorTons = 9f;
        v.SetArmor_Total(Critical.ArmorPointLocation.TorsoC_B, 4f);
        v.SetArmor_Total(Critical.ArmorPointLocation.None, v.GetArmor_Total(Critical.ArmorPointLocation.None) - 4f);

        // What Main.LoadWorld writes for the player's mech, and what QuickSettings gives back for that chassis.
        File.WriteAllText(Application.persistentDataPath + "/Last" + v.chassis.ToString() + ".json", JsonUtility.ToJson((VariantMini)v, true));
        // The settings for that chassis read the file just written.
        QuickSettings settings = new QuickSettings { chassis = v.chassis };
        Variant loaded = settings.LastChassisVariant();

        Assert.Equal(v.chassis, loaded.chassis);
        // Criticals must match in order, compared through their JSON mini form.
        Assert.Equal(v.criticals.Select(c => JsonUtility.ToJson((CriticalMini)c)), loaded.criticals.Select(c => JsonUtility.ToJson((CriticalMini)c)));
        // Loading rebuilds the engine and gyro references and recomputes the engine weight (12.5
        // tons at rating 250).
        Assert.Same(loaded.criticals.First(c => c.blueprint.id == 507), loaded.engine);
        Assert.Same(loaded.criticals.First(c => c.blueprint.id == 513), loaded.gyro);
        Assert.Equal(12.5f, loaded.engine.weight);
        Assert.Equal(9f, loaded.armorTons);
        // Every armour location must match, including the pool (None).
        foreach (Critical.ArmorPointLocation location in Enum.GetValues(typeof(Critical.ArmorPointLocation)))
        {
            Assert.Equal(v.GetArmor_Total(location), loaded.GetArmor_Total(location));
        }
    }

    [Fact]
    public void WithoutASavedVariantTheDefaultOneIsGiven()
    {
        Boot();
        Mech.Chassis chassis = ChassisWithDefinitions().Last();
        // File.Delete does not throw when the file is absent, so the test does not depend on
        // earlier runs.
        File.Delete(Application.persistentDataPath + "/Last" + chassis.ToString() + ".json");

        // Without a saved file, the default variant comes back: it has an engine and 8 armour
        // tons.
        Variant v = new QuickSettings { chassis = chassis }.LastChassisVariant();

        Assert.Equal(chassis, v.chassis);
        Assert.NotNull(v.engine);
        Assert.Equal(8f, v.armorTons);
    }
}
