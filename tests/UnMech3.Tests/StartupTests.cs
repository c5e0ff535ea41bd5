/*
 * These tests boot Main and check the settings file it writes and later prefers, the data it loads
 * (sounds, scripts, textures, motions, weapon catalogues, factions, layer masks), launching the
 * world with the player and two AI lances, unloading it, and building a light node from JSON.
 * SceneObjects finds live scene objects by name prefix by reading the private static objects list
 * in PlayerLoop through reflection. Tests that change the settings file, cMap or the scene restore
 * them in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using SimpleJSON;
using UnityEngine;
using Xunit;

// Start-up (Main.Start), launching mission readerm1 on c1 (Main.LoadWorld) and unloading it (Main.DeleteWorld).
public class StartupTests
{
    /// <summary>
    /// The settings file sits one directory above Application.dataPath.
    /// </summary>
    static string SettingsFile { get { return Application.dataPath + "/../unMech3Settings.json"; } }

    static IEnumerable<GameObject> SceneObjects(string prefix)
    {
        // Reads the private static list through reflection. The null check skips objects that
        // Unity treats as destroyed, and ToList returns a snapshot.
        var all = (List<GameObject>)typeof(PlayerLoop).GetField("objects", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        return all.Where(g => g != null && g.name.StartsWith(prefix)).ToList();
    }

    [Fact]
    public void FirstStartWritesTheSettingsAndLoadsTheGameData()
    {
        Main main = Game.Boot();

        // A first start writes its settings back as JSON with map c1 and chassis Shadowcat, and
        // makes this Main the reader.
        QuickSettings saved = JsonUtility.FromJson<QuickSettings>(File.ReadAllText(SettingsFile));
        Assert.Equal(main.mech3GameLocation, saved.mech3GameLocation);
        Assert.Equal("c1", saved.map);
        Assert.Equal(Mech.Chassis.Shadowcat, saved.chassis);
        Assert.Same(main, Main.reader);
        Assert.Equal(Path.Combine(main.mech3GameLocation, "zbd"), main.mech3ZbdLocation);
        // Here the .zbd paths are directories: the loaded sounds and motions each match the number
        // of files in theirs.
        Assert.Equal(Directory.GetFiles(Path.Combine(main.mech3ZbdLocation, "soundsH.zbd")).Length, main.sounds.Count);
        Assert.True(main.sounds["ppc1"].clip.length > 0);
        Assert.Contains("c1.gs", main.interp.scripts.Keys);
        Assert.Equal(new[] { "mech_camo", "mech_cockpit", "mech_metal" }, main.mechTextures.Keys.OrderBy(k => k));
        Assert.Equal(Directory.GetFiles(Path.Combine(main.mech3ZbdLocation, "motion.zbd")).Length, main.motions.Count);
        Assert.Equal(11, IFF.teams.Count);
        Assert.NotNull(Main.vault.GetFromID(502));
        // Layer masks: noWalk is bit 8 (256), WeaponCollidees is bits 10 and 0 (1025), and
        // noWalknoDamage is every bit except 8, 9 and 10.
        Assert.Equal(1 << 8, (int)Main.layer_noWalk);
        Assert.Equal(1 << 10 | 1, (int)Main.layer_WeaponCollidees);
        Assert.Equal(~(1 << 8 | 1 << 9 | 1 << 10), (int)Main.layer_noWalknoDamage);
    }

    [Fact]
    public void TheNextStartTakesTheSettingsFileOverTheSceneValues()
    {
        Game.Boot();
        // Keeps the original text so the finally block can write it back.
        string before = File.ReadAllText(SettingsFile);
        QuickSettings edited = JsonUtility.FromJson<QuickSettings>(before);
        edited.chassis = Mech.Chassis.Thor;
        File.WriteAllText(SettingsFile, JsonUtility.ToJson(edited));
        try
        {
            // A second Main given different scene values takes the file's values on its first
            // frame: the chassis edited to Thor, the first game location and map c1. It then ends
            // up destroyed (Unity null), while Main.reader stays the first Main.
            Main second = new GameObject("Main 2").AddComponent<Main>();
            second.mech3GameLocation = "elsewhere";
            second.cWorld = "t1";
            PlayerLoop.RunFrame();

            Assert.Equal(Mech.Chassis.Thor, second.quickSettings.chassis);
            Assert.Equal(edited.mech3GameLocation, second.mech3GameLocation);
            Assert.Equal("c1", second.cWorld);
            Assert.True(second == null);
            Assert.NotSame(second, Main.reader);
        }
        finally
        {
            File.WriteAllText(SettingsFile, before);
        }
    }

    // weapons.zrd: beams are lasers, salvos that lock on are missiles and the others cannon; one blueprint a tech.
    [Fact]
    public void TheClassicCatalogueSortsEachWeaponByKindAndTech()
    {
        Game.Boot();
        Assert.Equal(new[]
        {
            "1 LargeLaser Clan Laser", "2 LargeLaser Sphere Laser", "3 PPC Sphere ParticleCannon", "4 GaussRifle Clan GaussCannon",
            "5 GaussRifle Sphere GaussCannon", "6 UltraAC20 Sphere BulletCannon", "7 MediumLaser Clan Laser", "8 MediumLaser Sphere Laser",
            "9 LRM5 Clan MissileLauncher", "10 LRM5 Sphere MissileLauncher", "11 Flamer Sphere PlasmaCannon"
        }, Main.classicVault.stockpile.Values.Select(b => b.id + " " + b.weaponDfn.codename + " " + b.tech + " " + b.specificType));
    }

    [Fact]
    public void FactionsAreAtWarAsTheStartSetsThem()
    {
        Game.Boot();
        // Only these seven of the eleven teams are checked: some pairs are at war both ways,
        // others are not.
        IFF mercs = IFF.teams[0], jaguar = IFF.teams[1], falcon = IFF.teams[2], wolf = IFF.teams[3], suns = IFF.teams[5], lyran = IFF.teams[6], comstar = IFF.teams[10];
        Assert.Equal(new[] { IFF.TeamType.Mercenary, IFF.TeamType.Clan }, new[] { mercs.teamType, jaguar.teamType });
        Assert.True(mercs.IsEnemy(jaguar) && jaguar.IsEnemy(mercs));
        Assert.True(suns.IsEnemy(wolf) && comstar.IsEnemy(falcon));
        Assert.False(mercs.IsEnemy(falcon));
        Assert.False(jaguar.IsEnemy(wolf));
        Assert.False(lyran.IsEnemy(comstar) || mercs.IsEnemy(comstar));
    }

    [Fact]
    public void LaunchSpawnsThePlayerAndTheLanceAtTheWaynetAndUnloadClearsThem()
    {
        // A fixed seed makes the random spawn offsets the same on every run.
        UnityEngine.Random.InitState(5);
        Main main = Game.LoadWorld();
        PlayerLoop.Run(20);

        // The player spawns on the waynet start at z = -150, allies around it and enemies around z
        // = 150.
        Vector3 start = new Vector3(0, 0, -150), end = new Vector3(0, 0, 150);
        Mech player = main.playerMech;
        Assert.Equal(start, player.mNode.transform.position);
        Assert.Equal(main.quickSettings.chassis, player.chassis);
        Assert.Same(IFF.teams[0], player.iff);
        List<Mech> ai = main.mechs.Where(m => m.controlMode == Mech.ControlMode.AI).ToList();
        List<Mech> allies = ai.Where(m => m.iff == IFF.teams[0]).ToList(), enemies = ai.Where(m => m.iff == IFF.teams[1]).ToList();
        Assert.Equal(new[] { 6, 6 }, new[] { allies.Count, enemies.Count });
        // Each ally lies within 20√2 (about 28.3) of the start in XZ, which fits a ±20 offset on
        // both axes, and targets one of the enemies; the enemies mirror this at the end point.
        Assert.All(allies, m => Assert.True(Vector3.Distance(Flat(m), start) <= 20 * Mathf.Sqrt(2) && enemies.Contains(m.target as Mech)));
        Assert.All(enemies, m => Assert.True(Vector3.Distance(Flat(m), end) <= 20 * Mathf.Sqrt(2) && allies.Contains(m.target as Mech)));
        // Launching writes a file named after the chassis, for example LastShadowcat.json, to
        // persistentDataPath.
        Assert.True(File.Exists(Application.persistentDataPath + "/Last" + main.quickSettings.chassis + ".json"));
        // Substring(9) strips the 9-character prefix "OP Point " from each waynet marker name.
        Assert.Equal(new[] { "MSG_WAYNET_START", "way_1", "way_2" }, SceneObjects("OP Point ").Select(g => g.name.Substring(9)).OrderBy(n => n));

        // Standard error is captured during unload so that any logged exception fails the test.
        TextWriter log = Console.Error;
        StringWriter errors = new StringWriter();
        Console.SetError(errors);
        main.DeleteWorld();
        PlayerLoop.RunFrame();
        Console.SetError(log);
        Assert.DoesNotContain("Exception", errors.ToString());
        Assert.Empty(main.mechs);
        Assert.Null(main.world);
        Assert.True(player == null);
        Assert.Empty(SceneObjects("OP Point "));
        // No GameObject named exactly "Mech" survives the unload.
        Assert.DoesNotContain(SceneObjects("Mech"), g => g.name == "Mech");

        main.LoadWorld();
        // Reloading builds exactly three markers, so none are left over or doubled from the first
        // load.
        Assert.Equal(3, SceneObjects("OP Point ").Count());
    }

    // c1/readert1 is a mission reader with no numbered waynet: the start falls back to the origin.
    [Fact]
    public void AMissionWithoutANumberedWaynetStartsEveryoneAtTheOrigin()
    {
        Main main = Game.Boot();
        // The world is deleted before cMap changes, and LoadWorld then reads the new mission.
        main.DeleteWorld();
        PlayerLoop.RunFrame();
        main.cMap = "readert1";
        try
        {
            main.LoadWorld();
            Assert.Equal(Vector3.zero, main.playerMech.mNode.transform.position);
            // 13 mechs means the player plus the 12 AI mechs, all within 20√2 of the origin.
            Assert.Equal(13, main.mechs.Count);
            Assert.All(main.mechs, m => Assert.True(Flat(m).magnitude <= 20 * Mathf.Sqrt(2)));
        }
        finally
        {
            main.cMap = "readerm1";
        }
    }

    /// <summary>
    /// Drops the height so that spawn distances compare ground positions only.
    /// </summary>
    static Vector3 Flat(Mech m)
    {
        Vector3 p = m.mNode.transform.position;
        return new Vector3(p.x, 0, p.z);
    }

    // A world light node, as gamez carries it, lights the scene in its own colour.
    [Fact]
    public void AWorldLightTakesItsColourFromTheData()
    {
        Game.Boot();
        ZNode light = Main.GenerateNode(JSON.Parse("{\"Light\":{\"ambient\":0.5,\"color\":[1.0,0.5,0.25],\"data_ptr\":0,\"diffuse\":1.0,\"direction\":[0.0,0.0,0.0],\"parent_ptr\":0,\"range\":[0.0,900.0]}}"));
        Main.GenerateNodeGameObject(light);
        try
        {
            Assert.Equal(new Color(1, 0.5f, 0.25f, 1), light.unityOb.GetComponent<Light>().color);
            // The ambient light is the colour scaled by ambient 0.5: (1, 0.5, 0.25, 1) becomes
            // (0.5, 0.25, 0.125, 0.5).
            Assert.Equal(new Color(0.5f, 0.25f, 0.125f, 0.5f), RenderSettings.ambientLight);
        }
        finally
        {
            // The frame run after Destroy lets the light object actually go before the next test.
            UnityEngine.Object.Destroy(light.unityOb);
            PlayerLoop.RunFrame();
        }
    }
}
