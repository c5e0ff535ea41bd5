/*
 * Runs a loaded world frame by frame through PlayerLoop with simulated input and checks piloted
 * movement, AI targeting by team, and world animations. Each test deletes the mechs it does not
 * watch with Del, then runs a frame before measuring so the removal has taken effect.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// Mech movement, factions and the world's animations, through Main.LoadWorld on the stand-in install.
public class MovementTests
{
    static Main LoadWorld()
    {
        // The 150 frames let the world finish loading and its start animations run before a test
        // looks at it.
        Main main = Game.LoadWorld();
        PlayerLoop.Run(150);
        return main;
    }

    static Mech[] Mechs(Main main)
    {
        // The mechs list can hold null entries, so they are filtered out.
        return main.mechs.Where(m => m != null).ToArray();
    }

    [Fact]
    public void PilotedMechThrottlesTurnsReversesJumpsAndLands()
    {
        Main main = LoadWorld();
        Mech player = main.playerMech;
        foreach (Mech m in Mechs(main).Where(m => m != player)) m.Del();
        PlayerLoop.RunFrame();
        MovementNode node = player.mNode;
        Assert.False(node.airborne);
        float groundY = node.transform.position.y;

        Game.Press("StartShut");
        Assert.True(player.power);
        Game.Press("CMD_THROTTLE0");
        Assert.True(node.constantThrottle);
        Vector3 start = node.transform.position;
        // After 400 frames at constant throttle, the speed must be within 0.5 below top forward
        // speed, and the mech must have moved over 50 units along its facing.
        PlayerLoop.Run(400);
        Assert.InRange(node.speed, node.topForwardSpeed - 0.5f, node.topForwardSpeed + 0.01f);
        Assert.True(Vector3.Dot(node.transform.position - start, node.transform.forward) > 50);

        float heading = node.nodeDirection;
        Game.Press("CMD_TURN_LEFT", 50);
        // The heading change is wrapped into −180..180: from 350 to 20 gives (20 − 350 + 540) %
        // 360 − 180 = 30. A left turn must give −60 to −10.
        Assert.InRange((node.nodeDirection - heading + 540f) % 360f - 180f, -60f, -10f);

        Game.Press("CMD_THROTTLE_REV");
        PlayerLoop.Run(500);
        Assert.InRange(node.speed, node.topBackwardSpeed - 0.01f, node.topBackwardSpeed + 0.5f);
        start = node.transform.position;
        PlayerLoop.Run(50);
        // Reversing moves the mech against its facing, so the dot product is negative.
        Assert.True(Vector3.Dot(node.transform.position - start, node.transform.forward) < -5);

        Game.Press("CMD_THROTTLE1");
        PlayerLoop.Run(300);
        Assert.Equal(0f, node.speed);
        // Ground height is retaken here, since the mech has moved since the first reading.
        groundY = node.transform.position.y;
        // One unit of jump-jet fuel is enough to lift the mech more than one unit before the 300
        // frames in which it must land.
        player.jumpjetFuel = 1;
        Game.Press("Jump", 25);
        Assert.True(node.airborne);
        Assert.True(node.transform.position.y > groundY + 1);
        PlayerLoop.Run(300);
        Assert.False(node.airborne);
        Assert.Equal(0f, node.speedVertical);
        // Landing leaves no vertical speed and a height within 0.05 of the ground height taken
        // before the jump.
        Assert.InRange(node.transform.position.y, groundY - 0.05f, groundY + 0.05f);
    }

    [Fact]
    public void AIMechsPickEnemiesByFactionAndCloseIn()
    {
        // Fixed spawn draws, and no weapons: hits would fell, heat would shut down or destroy the mechs watched here.
        Main main = Game.Boot();
        main.DeleteWorld();
        PlayerLoop.RunFrame();
        // The seed is set after the old world is deleted, so the new world's spawn draws repeat on
        // every run.
        UnityEngine.Random.InitState(11);
        main.LoadWorld();
        foreach (Mech m in Mechs(main)) m.weapons.Clear();
        PlayerLoop.Run(150);
        Mech[] ai = Mechs(main).Where(m => m.controlMode == Mech.ControlMode.AI).ToArray();
        // Two mechs of the first team and one of the second are kept; every other mech is deleted.
        Mech ally = ai.First(m => m.iff == IFF.teams[0]);
        Mech nearAlly = ai.First(m => m.iff == IFF.teams[0] && m != ally);
        Mech enemy = ai.First(m => m.iff == IFF.teams[1]);
        foreach (Mech m in Mechs(main).Where(m => m != ally && m != nearAlly && m != enemy)) m.Del();
        PlayerLoop.RunFrame();
        Vector3 at = ally.mNode.transform.position;
        // The second ally is placed 10 units to the side and the enemy 70 units ahead on z.
        // Targets are cleared so the 5 frames that follow show fresh picks.
        nearAlly.mNode.TeleportToPosition(at + new Vector3(10, 0, 0));
        enemy.mNode.TeleportToPosition(at + new Vector3(0, 0, 70));
        foreach (Mech m in new[] { ally, nearAlly, enemy }) m.target = null;

        PlayerLoop.Run(5);
        Assert.Same(enemy, ally.targetMech);
        Assert.Same(enemy, nearAlly.targetMech);
        Assert.Same(ally.iff, enemy.targetMech.iff);
        float before = Vector3.Distance(ally.mNode.transform.position, enemy.mNode.transform.position);
        float closest = before;
        // The closest distance over 400 frames is kept rather than the last, so a mech that passes
        // or circles its target still counts as closing in.
        for (int i = 0; i < 400; i++)
        {
            PlayerLoop.RunFrame();
            closest = Mathf.Min(closest, Vector3.Distance(ally.mNode.transform.position, enemy.mNode.transform.position));
        }
        Assert.True(closest < before - 20);
    }

    [Fact]
    public void WorldAnimationsStartAtLoadAndAStructureHitToZeroPlaysItsDestruction()
    {
        Main main = Game.LoadWorld();
        foreach (Mech m in Mechs(main).Where(m => m != main.playerMech)) m.Del();
        PlayerLoop.Run(150);
        AnimDef start = main.world.worldAnimation.First(a => a.anim_name.name == "start_single_player");
        Assert.True(start.ranAtLeastOnce);
        Assert.Equal(0, start.defInstance.numberOfPendingSequences);

        AnimDef tower = main.world.worldAnimation.First(a => a.anim_name.name == "tower");
        GameObject towerNode = tower.defInstance.gameObject;
        // A 25-point hit leaves the tower at 15. A second 25-point hit would go to −10, but health
        // must stop at 0.
        Weapon.Projectile.Collide(towerNode, 25, 0, towerNode.transform.position, main.playerMech);
        PlayerLoop.Run(5);
        Assert.Equal(15f, tower.health);
        Assert.True(towerNode.activeInHierarchy);
        Weapon.Projectile.Collide(towerNode, 25, 0, towerNode.transform.position, main.playerMech);
        Assert.Equal(0f, tower.health);
        // The destruction sequence is queued by the hit itself; the tower node goes inactive only
        // once frames run.
        Assert.Equal(1, tower.defInstance.numberOfPendingSequences);
        PlayerLoop.Run(5);
        Assert.False(towerNode.activeInHierarchy);
    }
}
