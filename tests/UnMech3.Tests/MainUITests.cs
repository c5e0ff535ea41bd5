using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Xunit;

// The UI root: the mechlab diagram and armour screen over the variant in the lab (the network stages: NetTests).
public class MainUITests
{
    /// <summary>
    /// Paths under the MainUI root, as Game.Click and Scene.Pointer take them.
    /// </summary>
    const string Lab = "Mechlab HTAL(Clone)/";
    const string Centre = Lab + "Parts/Left Torso(Clone)/Front";

    // The program as examples/Play starts it, back at the menu after a launch: a new lab opens in the UI's Update, its widgets start in the frame after.
    static MainUI.MechLab Boot()
    {
        Game.LoadWorld().DeleteWorld();
        // Two frames: the UI's Update opens the lab in the first, and its widgets start in the
        // second.
        PlayerLoop.Run(2);
        return MainUI.mainUI.mechLab;
    }

    static MainUI.CriticalLabItem ItemOf(MainUI.MechlabLayoutDiagram d, Critical c, Critical.MechPart part)
    {
        // Null when the critical has no item in that column. The removal checks below rely on
        // this.
        return d.items.FirstOrDefault(i => i.critical == c && i.part == part);
    }

    // Each critical taking slots in the location has an item in its column, below the slots of the ones before it; returns how many.
    static int AssertStacked(MainUI.MechlabLayoutDiagram d, Critical.MechPart part)
    {
        // Items stack downward from the column's top, so each one sits at minus the heights above
        // it. For example, after a 2-slot item the next one starts at -2 * slotHeight.
        float y = 0f;
        int n = 0;
        // mechPart is a flag set, so an item spanning several locations is checked in each of
        // their columns. Heat sinks stored in the engine and items needing no slots here get no
        // item.
        foreach (Critical c in d.subject.criticals.Where(c => (c.mechPart & part) != 0 && !c.engineStoredHeatsink && c.blueprint.CriticalsNeeded(part, d.subject) > 0))
        {
            MainUI.CriticalLabItem item = ItemOf(d, c, part);
            Assert.Same(d.columns[part], item.main.transform.parent);
            Assert.Equal(-y, item.main.rectTransform.anchoredPosition.y);
            Assert.Equal(c.blueprint.CriticalsNeeded(part, d.subject) * MainUI.MechlabLayoutDiagram.slotHeight, item.main.rectTransform.rect.height);
            y += item.main.rectTransform.rect.height;
            n++;
        }
        return n;
    }

    [Fact]
    public void MechlabShowsTheCriticalsPerLocationAndFollowsAddAndRemove()
    {
        MainUI.MechLab lab = Boot();
        Assert.NotNull(lab);
        MainUI.MechlabLayoutDiagram d = lab.diagram;
        Variant v = Main.lastMechlabVariant;
        Assert.Same(v, d.subject);
        // Every item belongs to exactly one (critical, column) pair counted by AssertStacked, with
        // no strays.
        Assert.Equal(d.columns.Keys.Sum(p => AssertStacked(d, p)), d.items.Count);

        Critical cannon = Critical.Add(v, Main.vault.GetFromID(103), Critical.MechPart.ArmL);
        Assert.NotNull(cannon);
        MainUI.CriticalLabItem added = ItemOf(d, cannon, Critical.MechPart.ArmL);
        Assert.Equal(cannon.blueprint.name, added.label.text);
        // The crt label shows the critical's slot count.
        Assert.Equal(cannon.criticals.ToString(), added.crt.text);
        AssertStacked(d, Critical.MechPart.ArmL);

        // A click on the first item of the column takes it out of the variant: it animates out; the rest move up into its slots.
        Critical first = d.items.First(i => i.main.transform == MainUI.mainUI.transform.Find("Diagram/ArmL/Item")).critical;
        // Taken before the click, because ItemOf no longer finds the item once it is removed.
        Image removed = ItemOf(d, first, Critical.MechPart.ArmL).main;
        Game.Click("Diagram/ArmL/Item");
        Assert.DoesNotContain(first, v.criticals);
        Assert.Null(ItemOf(d, first, Critical.MechPart.ArmL));
        Assert.NotNull(removed.GetComponent<MechlabItemRemoval>());
        PlayerLoop.RunFrame();
        // Unity's overloaded == treats a destroyed component as null, which Assert.Null would not.
        // Without the button and the raycast target, clicks during the animation miss the item.
        Assert.True(removed.GetComponent<Button>() == null);
        Assert.False(removed.raycastTarget);
        PlayerLoop.Run(20);
        // Destroyed within 20 frames of the removal.
        Assert.True(removed == null);
        AssertStacked(d, Critical.MechPart.ArmL);
    }

    [Fact]
    public void ArmourButtonsMovePointsBetweenThePoolAndLocationsWithinLimits()
    {
        MechlabArmorUI ui = Boot().armorUI;
        Variant v = ui.variant;
        Func<Critical.ArmorPointLocation, float> at = v.GetArmor_Total;
        Assert.Equal(v.armorTons + " Tons", ui.armorTonsLabel.text);
        // Each location's points are rounded up before summing.
        Assert.Equal(v.armor.Values.Sum(p => Mathf.CeilToInt(p.total)) + " Pts", ui.armorPointsLabel.text);

        // Auto-distribute empties the pool; an increase is then refused and the slider falls back.
        Game.Click(Lab + "Labels/Auto Distribute");
        // The pool is ArmorPointLocation.None.
        Assert.Equal("0 Pts", ui.unassignedPoints.text);
        float centre = at(Critical.ArmorPointLocation.TorsoC);
        Game.Click(Centre + "/Increase");
        Assert.Equal(centre, at(Critical.ArmorPointLocation.TorsoC));
        // The slider shows the refused value, not the clicked one.
        Assert.Equal(centre, ui.torsoCenter.numValue);

        float tons = v.armorTons;
        Game.Click(Lab + "Labels/Add Tons");
        Game.Click(Lab + "Labels/Add Tons");
        Game.Click(Lab + "Labels/Remove Tons");
        // Two adds and one remove leave one step, so one step is half a ton.
        Assert.Equal(tons + 0.5f + " Tons", ui.armorTonsLabel.text);
        float pool = at(Critical.ArmorPointLocation.None);
        Assert.True(pool > 0f);
        // The label prints the float as it stands.
        Assert.Equal(pool + " Pts", ui.unassignedPoints.text);

        // The head at its cap takes no point from the pool.
        Game.Click(Lab + "Parts/Head/Slider/Increase");
        Assert.Equal(pool, at(Critical.ArmorPointLocation.None));
        Assert.Equal(v.MaxAllowedArmorPoints(Critical.ArmorPointLocation.Head), at(Critical.ArmorPointLocation.Head));
        Assert.Equal(at(Critical.ArmorPointLocation.Head), ui.head.numValue);

        Game.Click(Centre + "/Decrease");
        // The decrease puts one point back into the pool.
        Assert.Equal(centre - 1, at(Critical.ArmorPointLocation.TorsoC));
        Assert.Equal(pool + 1, at(Critical.ArmorPointLocation.None));

        // A drag of 12 pixels right adds 3 points; front and rear together stay under the location's limit.
        Scene.Pointer(Centre, true);
        Input.SetMousePosition(Input.mousePosition + new Vector3(12, 0, 0));
        PlayerLoop.RunFrame();
        Scene.Pointer(Centre, false);
        // From centre - 1, three points give centre + 2, and the pool drops from pool + 1 to pool
        // - 2.
        Assert.Equal(centre + 2, at(Critical.ArmorPointLocation.TorsoC));
        Assert.Equal(pool - 2, at(Critical.ArmorPointLocation.None));
        // The front slider's maximum is the location limit minus the rear points, so front and
        // rear together never pass it.
        Assert.Equal(v.MaxAllowedArmorPoints(Critical.ArmorPointLocation.TorsoC) - at(Critical.ArmorPointLocation.TorsoC_B), ui.torsoCenter.maxValue);
    }
}
