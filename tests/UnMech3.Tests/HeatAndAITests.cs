/*
 * Checks heat, power, falls and AI driving by stepping the loaded mission frame by frame from
 * fixed random draws. Launch can save a two-weapon variant to the LastVariantPath file, rebuilds
 * the world with Random seeded to 5 and returns Main; LaunchPlayer then deletes every other mech,
 * runs 250 frames and powers the player up. Tests change state by writing heat directly, by
 * Weapon.Projectile.Collide through Hit, or by Input Manager buttons, and wait with RunUntil,
 * which gives up after a frame budget. Dispose deletes the file and releases the mouse, so neither
 * carries into the next test.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// Heat and power, gyro falls and the AI, through Main.LoadWorld on the stand-in install.
public class HeatAndAITests : IDisposable
{
    static string LastVariantPath { get { return Application.persistentDataPath + "/Last" + Main.reader.quickSettings.chassis + ".json"; } }

    // Launches readerm1 with fixed spawn draws; with an ER PPC and an ER large laser saved as the last mechlab variant when armed.
    static Main Launch(bool armed = false)
    {
        Main main = Game.Boot();
        if (armed)
        {
            Variant v = new Variant(Main.reader.quickSettings.chassis);
            Critical.Add(v, Main.vault.GetFromID(101), Critical.MechPart.ArmL);
            Critical.Add(v, Main.vault.GetFromID(100), Critical.MechPart.ArmR);
            File.WriteAllText(LastVariantPath, JsonUtility.ToJson((VariantMini)v, true));
        }
        Main.lastMechlabVariant = null;
        main.DeleteWorld();
        PlayerLoop.RunFrame();
        UnityEngine.Random.InitState(5);
        main.LoadWorld();
        return main;
    }

    // The player alone, landed and powered up.
    static Mech LaunchPlayer(bool armed = false)
    {
        Main main = Launch(armed);
        // main.mechs can hold null entries, which the filter skips; ToList copies before Del runs.
        foreach (Mech m in main.mechs.Where(m => m != null && m != main.playerMech).ToList()) m.Del();
        PlayerLoop.Run(250);
        Game.Press("StartShut");
        Assert.True(main.playerMech.power);
        return main.playerMech;
    }

    static void Hit(Mech m, float knockback)
    {
        UnitColliderPart part = m.unitColliderManager.parts.First();
        // Always strikes the first collider part at that part's own position with 1 as the second
        // argument, so calls differ only in knockback.
        Weapon.Projectile.Collide(part.gameObject, 1, knockback, part.transform.position, m);
    }

    static void RunUntil(Func<bool> done, int max)
    {
        // done is checked before each frame and the loop ends after max frames either way, so
        // callers assert the condition afterwards.
        for (int n = 0; n < max && !done(); n++) PlayerLoop.RunFrame();
    }

    public void Dispose()
    {
        Input.SetMouseButton(0, false);
        PlayerLoop.RunFrame();
        File.Delete(LastVariantPath);
        Main.lastMechlabVariant = null;
    }

    [Fact]
    public void FiringAndMovingHeatThePlayerAndHeatSinksCoolIt()
    {
        Mech p = LaunchPlayer(true);
        // 20 is the rate later steps test: 50 frames shed exactly this much.
        Assert.Equal(20f, p.heatsinkPower);
        Game.Press("FireMode");
        Input.SetMouseButton(0, true);
        PlayerLoop.Run(2);
        Input.SetMouseButton(0, false);
        PlayerLoop.Run(40);
        // After the two-frame group pull and 40 frames heat lies between 250 and 270: 150 + 120
        // from the shots, less under 20 shed in fewer than 50 frames.
        Assert.InRange(p.heat, 150f + 120f - 20f, 150f + 120f);
        Assert.True(p.power);

        float h = p.heat;
        PlayerLoop.Run(50);
        Assert.Equal(h - 20f, p.heat, 2);

        Game.Press("CMD_THROTTLE0");
        PlayerLoop.Run(400);
        // After CMD_THROTTLE0 and 400 frames the mech runs at topForwardSpeed; then over 50 frames
        // moving adds 3 against 20 shed, a net fall of 17.
        Assert.Equal(p.mNode.topForwardSpeed, p.mNode.absoluteSpeed, 1);
        h = p.heat;
        PlayerLoop.Run(50);
        Assert.Equal(h - 20f + 3f, p.heat, 1);
    }

    [Fact]
    public void CoreHeatShutsDownAfterThreeSecondsUnlessOverriddenAndCoolingPowersUp()
    {
        Mech p = LaunchPlayer();

        p.heat = 450;
        p.heat = 451;
        // Heat ends above 450 and power is cut between 140 and 155 frames later.
        PlayerLoop.Run(140);
        Assert.True(p.power);
        PlayerLoop.Run(15);
        Assert.False(p.power);
        Assert.True(p.heat > 300);
        // Above 300 heat, StartShut does not restore power.
        Game.Press("StartShut");
        Assert.False(p.power);
        // Left alone, the mech powers up once cooled, within 500 frames, at a heat between 290 and
        // 300.
        RunUntil(() => p.power, 500);
        Assert.True(p.power);
        Assert.InRange(p.heat, 290f, 300f);

        p.heat = 450;
        p.heat = 451;
        PlayerLoop.Run(50);
        // HeatOverride pressed 50 frames into the countdown keeps power for the next 200 frames
        // and even through heat 610.
        Game.Press("HeatOverride");
        PlayerLoop.Run(200);
        Assert.True(p.power);
        p.heat = 600;
        p.heat = 610;
        Assert.True(p.power);

        // Shutting down, cooling below 300 and powering up ends the override: 610 now cuts power
        // with no frame run.
        Game.Press("StartShut");
        RunUntil(() => p.heat < 300, 500);
        Game.Press("StartShut");
        Assert.True(p.power);
        p.heat = 600;
        p.heat = 610;
        Assert.False(p.power);
    }

    [Fact]
    public void HitsOverloadTheGyroAndGetUpStandsThePlayerOnceTheFallHasEnded()
    {
        Mech p = LaunchPlayer();
        // A knockback of 2 leaves the mech in Motion; a second one a frame later topples it into
        // either fallen pose.
        Hit(p, 2);
        PlayerLoop.RunFrame();
        Assert.Equal(Mech.State.Motion, p.state);
        Hit(p, 2);
        PlayerLoop.RunFrame();
        Assert.Equal(Mech.State.Fallen, p.state);
        Assert.Contains(p.myAnimator.state, new[] { CustomAnimator.State.FallenForward, CustomAnimator.State.FallenBackward });
        // While fallen, a further knockback of 5 leaves instability at 0.
        Hit(p, 5);
        Assert.Equal(0f, p.instability);

        // GetUp is refused until the animator's customTimer reaches 1, and throttle meanwhile
        // leaves speed and target speed at 0.
        Game.Press("GetUp");
        Assert.Equal(Mech.State.Fallen, p.state);
        Game.Press("CMD_THROTTLE0");
        RunUntil(() => p.myAnimator.customTimer >= 1f, 1000);
        Assert.Equal(0f, p.mNode.speed);
        Assert.Equal(0f, p.mNode.speedTarget);
        Game.Press("GetUp");
        Assert.Equal(Mech.State.GetUp, p.state);
        // Standing up ends in Motion within 1000 frames, after which throttle moves the mech
        // again.
        RunUntil(() => p.state != Mech.State.GetUp, 1000);
        Assert.Equal(Mech.State.Motion, p.state);
        Assert.Equal(CustomAnimator.State.Motion, p.myAnimator.state);
        Game.Press("CMD_THROTTLE0");
        PlayerLoop.Run(50);
        Assert.True(p.mNode.speed > 1f);
    }

    [Fact]
    public void AIMechsPathAlongTheAINetTowardTheirEnemyAndFireAtIt()
    {
        Main main = Launch(true);
        // The first AI mech on team 0 and its target; every other mech is deleted and the enemy
        // disarmed, so only the ally fires.
        Mech ally = main.mechs.First(m => m != null && m.controlMode == Mech.ControlMode.AI && m.iff == IFF.teams[0]);
        Mech enemy = ally.targetMech;
        Assert.True(enemy.iff.IsEnemy(ally.iff));
        foreach (Mech m in main.mechs.Where(m => m != null && m != ally && m != enemy).ToList()) m.Del();
        enemy.weapons.Clear();
        PlayerLoop.Run(5);

        // ai_4's position in ainet_c1 is the corner the ally must pass within 20 m of during 600
        // frames; heat above 0 and damage on the enemy show it fired.
        Assert.Equal(new[] { "ai_3", "ai_4", "ai_0" }, ally.path.currentPath.Select(n => n.name));
        AStar.Net net = main.world.aiNets.First(n => n.name == "ainet_c1");
        Vector3 corner = net.sortedNodes["ai_4"].position;
        float closest = float.PositiveInfinity, hottest = 0;
        for (int i = 0; i < 600; i++)
        {
            PlayerLoop.RunFrame();
            closest = Mathf.Min(closest, Vector3.Distance(ally.mNode.transform.position, corner));
            hottest = Mathf.Max(hottest, ally.heat);
        }
        Assert.True(closest < 20);
        Assert.True(hottest > 0);
        Assert.True(((Critical.ArmorPointLocation[])Enum.GetValues(typeof(Critical.ArmorPointLocation))).Sum(l => enemy.variant.GetDamage_Total(l)) > 0);
    }

    [Fact]
    public void AIBacksOffWhenThePointItDrivesToIsBehindIt()
    {
        Main main = Launch();
        Mech ally = main.mechs.First(m => m != null && m.controlMode == Mech.ControlMode.AI && m.iff == IFF.teams[0]);
        Mech enemy = ally.targetMech;
        foreach (Mech m in main.mechs.Where(m => m != null && m != ally && m != enemy).ToList()) m.Del();
        // Both are disarmed, so only driving is tested.
        ally.weapons.Clear();
        enemy.weapons.Clear();
        PlayerLoop.Run(100);
        MovementNode node = ally.mNode;
        // With the enemy 80 m ahead the ally passes speed 10; moved 60 m behind, one frame sets
        // its target speed to topBackwardSpeed.
        enemy.mNode.TeleportToPosition(node.transform.position + node.transform.forward * 80);
        RunUntil(() => node.speed > 10f, 300);
        Assert.True(node.speed > 10f);
        enemy.mNode.TeleportToPosition(node.transform.position - node.transform.forward * 60);
        PlayerLoop.RunFrame();
        Assert.Equal(node.topBackwardSpeed, node.speedTarget);
    }

    [Fact]
    public void UKeyAutopilotsThePlayerAlongTheAINetTowardTheOrigin()
    {
        Mech p = LaunchPlayer();
        // U is held for a single frame.
        Input.SetKey(KeyCode.U, true);
        PlayerLoop.RunFrame();
        Input.SetKey(KeyCode.U, false);
        Assert.Equal(new[] { "ai_4", "ai_0" }, p.path.currentPath.Select(n => n.name));
        // Within 2000 frames the path must clear with the player inside 25 m of its first node,
        // ai_4.
        Vector3 corner = p.path.currentPath.First.Value.position;
        RunUntil(() => p.path == null, 2000);
        Assert.Null(p.path);
        Assert.True(Vector3.Distance(p.mNode.transform.position, corner) < 25);
    }
}
