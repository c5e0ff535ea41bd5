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
    // The program as examples/Play starts it, back at the menu: the lab opens in the UI's Update, its widgets start in the frame after.
    static MainUI.MechLab Boot()
    {
        Game.Boot().DeleteWorld();
        PlayerLoop.Run(2);
        return MainUI.mainUI.mechLab;
    }

    static MainUI.CriticalLabItem ItemOf(MainUI.MechlabLayoutDiagram d, Critical c, Critical.MechPart part)
    {
        return d.items.FirstOrDefault(i => i.critical == c && i.part == part);
    }

    // Each critical taking slots in the location has an item in its column, below the slots of the ones before it; returns how many.
    static int AssertStacked(MainUI.MechlabLayoutDiagram d, Critical.MechPart part)
    {
        float y = 0f;
        int n = 0;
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
        Assert.Equal(d.columns.Keys.Sum(p => AssertStacked(d, p)), d.items.Count);

        Critical cannon = Critical.Add(v, Main.vault.GetFromID(103), Critical.MechPart.ArmL);
        Assert.NotNull(cannon);
        MainUI.CriticalLabItem added = ItemOf(d, cannon, Critical.MechPart.ArmL);
        Assert.Equal(cannon.blueprint.name, added.label.text);
        Assert.Equal(cannon.criticals.ToString(), added.crt.text);
        AssertStacked(d, Critical.MechPart.ArmL);

        // The first item of the column animates out; the rest move up into its slots.
        Critical first = v.criticals.First(c => c.mechPart == Critical.MechPart.ArmL);
        Image removed = ItemOf(d, first, Critical.MechPart.ArmL).main;
        first.owner = null;
        Assert.Null(ItemOf(d, first, Critical.MechPart.ArmL));
        Assert.NotNull(removed.GetComponent<MechlabItemRemoval>());
        PlayerLoop.RunFrame();
        Assert.True(removed.GetComponent<Button>() == null);
        Assert.False(removed.raycastTarget);
        PlayerLoop.Run(20);
        Assert.True(removed == null);
        AssertStacked(d, Critical.MechPart.ArmL);
    }

    [Fact]
    public void ArmourButtonsMovePointsBetweenThePoolAndLocationsWithinLimits()
    {
        MechlabArmorUI ui = Boot().armorUI;
        Variant v = ui.variant;
        Assert.Equal("Center Torso", Main.FindByName(ui.torsoCenter.transform.parent, "Location").GetComponent<Text>().text);

        ui.Button_AddArmorTons();
        float pool = v.GetArmor_Total(Critical.ArmorPointLocation.None);
        Assert.True(pool > 0f);
        Assert.Equal(pool + " Pts", ui.unassignedPoints.text);

        float centre = v.GetArmor_Total(Critical.ArmorPointLocation.TorsoC);
        ui.torsoCenter.increase.onClick.Invoke();
        Assert.Equal(centre + 1, v.GetArmor_Total(Critical.ArmorPointLocation.TorsoC));
        Assert.Equal(pool - 1, v.GetArmor_Total(Critical.ArmorPointLocation.None));
        ui.torsoCenter.decrease.onClick.Invoke();
        Assert.Equal(centre, v.GetArmor_Total(Critical.ArmorPointLocation.TorsoC));
        Assert.Equal(pool, v.GetArmor_Total(Critical.ArmorPointLocation.None));

        // Front and rear together stay under the location's limit.
        float rear = v.GetArmor_Total(Critical.ArmorPointLocation.TorsoC_B);
        for (int i = 0; i < 200; i++)
        {
            ui.torsoCenter.increase.onClick.Invoke();
        }
        Assert.Equal(v.MaxAllowedArmorPoints(Critical.ArmorPointLocation.TorsoC) - rear, ui.torsoCenter.maxValue);
        Assert.True(v.GetArmor_Total(Critical.ArmorPointLocation.TorsoC) <= ui.torsoCenter.maxValue);

        // With the pool empty an increase is refused and the slider falls back.
        v.SetArmor_Total(Critical.ArmorPointLocation.None, 0f);
        float head = v.GetArmor_Total(Critical.ArmorPointLocation.Head);
        ui.head.increase.onClick.Invoke();
        Assert.Equal(head, v.GetArmor_Total(Critical.ArmorPointLocation.Head));
        Assert.Equal(Mathf.CeilToInt(head), ui.head.numValue);
    }
}
