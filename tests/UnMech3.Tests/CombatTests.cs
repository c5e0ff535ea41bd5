/*
 * Drives the running game one fixed frame at a time to check targeting and weapons against the
 * damage bookkeeping. Launch writes a four-weapon variant to the file LastVariantPath names,
 * clears Main.lastMechlabVariant, rebuilds the world with Random seeded to 7 and powers the player
 * up. Dispose deletes that file, clears the field again and releases the mouse. Tests aim by
 * placing the cursor through the main camera before every frame (Run calls Aim) and fire by
 * holding mouse button 0 (Trigger). A hit is measured as the change in GetDamage_Total per armour
 * location before and after a shot.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// Targeting and weapons, through Main.LoadWorld on the stand-in install with a player variant saved from the mechlab.
public class CombatTests : IDisposable
{
    /// <summary>
    /// The name joins persistentDataPath, "/Last", the quick-settings chassis and ".json"; Launch
    /// writes this file and Dispose deletes it, so no saved variant outlives a test.
    /// </summary>
    static string LastVariantPath { get { return Application.persistentDataPath + "/Last" + Main.reader.quickSettings.chassis + ".json"; } }

    // Saves a variant armed with a laser, a PPC, an LRM 5 and a Gauss rifle as the last mechlab one, launches and powers up.
    static Mech Launch()
    {
        Game.Boot();
        Variant v = new Variant(Main.reader.quickSettings.chassis);
        // Each mount is asserted non-null so a null from Critical.Add stops the launch here rather
        // than showing up later as a missing weapon; ids 202 and 200 share torso sides with 104
        // and 102 but are not among the weapon ids the chain test checks.
        Assert.NotNull(Critical.Add(v, Main.vault.GetFromID(100), Critical.MechPart.ArmR));
        Assert.NotNull(Critical.Add(v, Main.vault.GetFromID(101), Critical.MechPart.ArmL));
        Assert.NotNull(Critical.Add(v, Main.vault.GetFromID(104), Critical.MechPart.TorsoL));
        Assert.NotNull(Critical.Add(v, Main.vault.GetFromID(202), Critical.MechPart.TorsoL));
        Assert.NotNull(Critical.Add(v, Main.vault.GetFromID(102), Critical.MechPart.TorsoR));
        Assert.NotNull(Critical.Add(v, Main.vault.GetFromID(200), Critical.MechPart.TorsoR));
        // Saved through the VariantMini cast before Game.LoadWorld rebuilds the world below.
        File.WriteAllText(LastVariantPath, JsonUtility.ToJson((VariantMini)v, true));
        Main.lastMechlabVariant = null;
        // The world is deleted and one frame run before reseeding, so the seed applies from the
        // fresh load on.
        Scene.main.DeleteWorld();
        PlayerLoop.RunFrame();
        // Seed 7 fixes the load's random draws, so TargetInFront finds the same friendly mech in
        // every test.
        UnityEngine.Random.InitState(7);
        Main main = Game.LoadWorld();
        Game.Press("StartShut");
        Assert.True(main.playerMech.power);
        return main.playerMech;
    }

    // Keeps the player and one idle friendly mech standing in front of it as the only mechs.
    static Mech TargetInFront(Mech player)
    {
        // The first mech that is not the player, not an enemy, and more than 10 m further along
        // world z; First throws if none qualifies.
        Mech target = player.world.mechs.First(m => m != player && !m.iff.IsEnemy(player.iff) && m.mNode.transform.position.z > player.mNode.transform.position.z + 10f);
        // The others are copied with ToList before Del so deleting does not change the sequence
        // being enumerated; 60 frames then let the deletions settle.
        foreach (Mech m in player.world.mechs.Where(m => m != player && m != target).ToList()) m.Del();
        PlayerLoop.Run(60);
        return target;
    }

    public void Dispose()
    {
        // Releasing first matters when a test fails with the button held, as in the chain test's
        // long pull, so the next test does not start firing.
        Input.SetMouseButton(0, false);
        PlayerLoop.RunFrame();
        File.Delete(LastVariantPath);
        Main.lastMechlabVariant = null;
    }

    // Puts the cursor over a world point, through the main camera's projection.
    static void Aim(Vector3 p)
    {
        Camera c = Camera.main;
        // The inverse camera rotation applied to the offset gives the point in the camera's own
        // axes, z being the depth ahead.
        Vector3 l = Quaternion.Inverse(c.transform.rotation) * (p - c.transform.position);
        // h is half the view height at depth l.z; x and y scale to -1..1 and then to pixels. With
        // a 90 degree field of view, tan 45° = 1, so l = (0, 5, 10) gives h = 10 and a screen y of
        // (5/10 + 1) * 0.5 = 0.75 of pixelHeight, at mid-width. The point must lie ahead of the
        // camera (l.z > 0).
        float h = Mathf.Tan(c.fieldOfView * 0.5f * Mathf.Deg2Rad) * l.z;
        Input.SetMousePosition(new Vector3((l.x / (h * c.aspect) + 1f) * 0.5f * c.pixelWidth, (l.y / h + 1f) * 0.5f * c.pixelHeight, 0));
    }

    static void Run(int frames, Func<Vector3> aim)
    {
        // aim is called again before every frame, so the cursor follows a target that moves
        // between frames.
        for (int i = 0; i < frames; i++)
        {
            Aim(aim());
            PlayerLoop.RunFrame();
        }
    }

    static void Trigger(Func<Vector3> aim, int held = 1)
    {
        // After held frames down, one aimed frame with the button up lets the release register; a
        // default pull spans two frames.
        Input.SetMouseButton(0, true);
        Run(held, aim);
        Input.SetMouseButton(0, false);
        Run(1, aim);
    }

    static float Damage(Mech m, Critical.ArmorPointLocation at)
    {
        return m.variant.GetDamage_Total(at);
    }

    static float[] Damages(Mech m)
    {
        // Values come in Enum.GetValues order, sorted by value; tests index the array with
        // (int)location, which holds only while the values run 0, 1, 2 and on.
        return ((Critical.ArmorPointLocation[])Enum.GetValues(typeof(Critical.ArmorPointLocation))).Select(l => Damage(m, l)).ToArray();
    }

    [Fact]
    public void CursorTargetsTheMechUnderItAndNextEnemyCyclesTheEnemies()
    {
        Mech player = Launch();
        Mech enemy = player.world.mechs.First(m => m.iff.IsEnemy(player.iff));
        // Two aimed frames let the cursor rest on the enemy before the targeting button is read.
        Run(2, () => enemy.torso.position);
        Input.SetButton("CMD_TARGET_CURSOR", true);
        Run(1, () => enemy.torso.position);
        Input.SetButton("CMD_TARGET_CURSOR", false);
        // The expected mech comes from the collider under the cursor, not from enemy, since
        // another mech may stand in the line of sight.
        Mech underCursor = player.aimedObject.GetComponent<UnitColliderPart>().mechOwner;
        Assert.Same(underCursor, player.target);
        Assert.Same(underCursor.torso, player.targetMainBody);

        // Nothing under the cursor (the sky) clears the target.
        Input.SetMousePosition(new Vector3(Screen.width / 2, Screen.height - 1, 0));
        Game.Press("CMD_TARGET_CURSOR");
        Assert.Null(player.target);

        // The first cycle press must pick the nearest enemy and the second a different enemy.
        Game.Press("CMD_TARGET_NEXT_E");
        Mech first = player.targetMech;
        Assert.Same(player.GetNearestEnemyMech(), first);
        Game.Press("CMD_TARGET_NEXT_E");
        Assert.NotNull(player.targetMech);
        Assert.NotSame(first, player.targetMech);
        Assert.True(player.iff.IsEnemy(player.targetMech.iff));
    }

    [Fact]
    public void ChainFireShootsEachWeaponInTurnAndEachHitTakesArmourFromThePartHit()
    {
        Mech player = Launch();
        Mech target = TargetInFront(player);
        // Keys 0 to 3 follow mount order: right arm 100, left arm 101, left torso 104, right torso
        // 102.
        Assert.Equal(new[] { 100, 101, 104, 102 }, player.weapons.Values.Select(w => w.crit.blueprint.id));
        Assert.True(player.weapons.Values.All(w => w.firePoint != null));
        Weapon laser = player.weapons[0], ppc = player.weapons[1], lrm = player.weapons[2], gauss = player.weapons[3];
        Assert.Same(laser, player.currentWeapon);

        // A one-frame pull, the mission's first shot, lights the beam; the chain moves on and comes back round.
        Trigger(() => target.torso.position);
        Assert.NotNull(laser.soloBeam);
        // The shot moved the chain to the PPC, so three presses (LRM, Gauss, laser) bring it back
        // round.
        for (int i = 0; i < 3; i++) Game.Press("NextWeap");
        Assert.Same(laser, player.currentWeapon);

        // The laser beam burns into the centre torso while it lasts, then recharges from zero.
        float[] before = Damages(target);
        Input.SetMouseButton(0, true);
        // The beam is still on after 3 held frames and gone after 63, its recharge restarted below
        // 1 while the button is still down.
        Run(3, () => target.torso.position);
        Assert.NotNull(laser.soloBeam);
        Run(60, () => target.torso.position);
        Assert.Null(laser.soloBeam);
        Assert.True(laser.recharge < 1f);
        Input.SetMouseButton(0, false);
        Run(1, () => target.torso.position);
        Assert.True(Damage(target, Critical.ArmorPointLocation.TorsoC) > before[(int)Critical.ArmorPointLocation.TorsoC]);
        // Only once the beam ends does the chain move on to the PPC.
        Assert.Same(ppc, player.currentWeapon);

        // The PPC bolt flies to the left thigh and takes its full damage from the left leg only.
        before = Damages(target);
        Trigger(() => target.lThigh.position);
        Assert.Equal(0f, ppc.recharge, 1);
        Run(40, () => target.lThigh.position);
        // 40 frames let the bolt land; the empty list shows none is left in flight.
        Assert.Empty(ppc.projectiles);
        Assert.Equal(before[(int)Critical.ArmorPointLocation.LegL] + ppc.def.damage, Damage(target, Critical.ArmorPointLocation.LegL));
        // The sum over all locations rose by exactly the PPC's damage (to 3 places), so no other
        // location took any.
        Assert.Equal(before.Sum() + ppc.def.damage, Damages(target).Sum(), 3);
        Assert.Same(lrm, player.currentWeapon);

        // Skip the LRM; the Gauss slug spends the bin's last round and hits the right arm.
        Game.Press("NextWeap");
        Assert.Same(gauss, player.currentWeapon);
        Critical bin = gauss.crit.usingAmmo;
        bin.ammoRounds = 1;
        before = Damages(target);
        Trigger(() => target.rarm.position);
        Run(40, () => target.rarm.position);
        Assert.Equal(0, bin.ammoRounds);
        // The slug's damage comes from its ammo blueprint's customFloat1, not from the weapon
        // definition as the PPC's did.
        Assert.Equal(before[(int)Critical.ArmorPointLocation.ArmR] + bin.blueprint.customFloat1, Damage(target, Critical.ArmorPointLocation.ArmR));
        // With four weapons the chain wraps from the Gauss back to the laser.
        Assert.Same(laser, player.currentWeapon);

        // Recharged, the empty gun fires nothing.
        for (int i = 0; i < 3; i++) Game.Press("NextWeap");
        // Waits the recharge in frames, 1 / fire_rate seconds over the frame step, rounded up: a
        // rate of 0.4 with a 0.02 s step gives 125 frames.
        Run(Mathf.CeilToInt(1f / gauss.def.fire_rate / PlayerLoop.frameStep), () => target.rarm.position);
        Trigger(() => target.rarm.position);
        Assert.Empty(gauss.projectiles);
        // The emptied bin is no longer the gun's ammo source.
        Assert.Null(gauss.crit.usingAmmo);
    }

    [Fact]
    public void MissileSalvoHomesOnTheTargetWhenAimedBesideIt()
    {
        Mech player = Launch();
        Mech target = TargetInFront(player);
        Run(2, () => target.torso.position);
        // The target is locked first so the salvo has a target while the cursor points away from
        // it.
        Game.Press("CMD_TARGET_CURSOR");
        Assert.Same(target, player.target);
        // Two presses from the laser: PPC, then LRM.
        Game.Press("NextWeap");
        Game.Press("NextWeap");
        Weapon lrm = player.currentWeapon;
        Assert.Equal(104, lrm.crit.blueprint.id);
        int rounds = lrm.crit.usingAmmo.ammoRounds;
        float before = Damages(target).Sum();

        // Aimed at the ground 12 m to the side of the target.
        Func<Vector3> beside = () => new Vector3(target.mNode.transform.position.x - 12f, 0f, target.mNode.transform.position.z);
        // Read before the pull; the check below expects the player's heat after the salvo to equal
        // it to 3 places.
        float heatIfFired = lrm.heatIfFired;
        Trigger(beside);
        // The two-frame pull and four more frames give the salvo six frames before heat is
        // checked.
        Run(4, beside);
        // The whole salvo is out and its heat is what heatIfFired foretold.
        Assert.Equal(heatIfFired, player.heat, 3);
        Run(1, beside);
        // A single round is spent for the whole salvo, and shellCount missiles are in flight.
        Assert.Equal(rounds - 1, lrm.crit.usingAmmo.ammoRounds);
        Assert.Equal(lrm.shellCount, lrm.projectiles.Count);
        Run(100, beside);
        Assert.Empty(lrm.projectiles);
        // After 100 frames every missile has landed and the summed damage rose by shellCount times
        // the ammo blueprint's per-round damage.
        Assert.Equal(before + lrm.shellCount * lrm.crit.usingAmmo.blueprint.customFloat1, Damages(target).Sum(), 3);
    }

    [Fact]
    public void GroupFireShootsEveryWeaponOnOneTriggerAndKeepsTheCurrentWeapon()
    {
        Mech player = Launch();
        Mech target = TargetInFront(player);
        // FireMode switches from chain, the launch mode, to group.
        Game.Press("FireMode");
        Assert.Equal(Mech.FireMode.Group, player.fireMode);
        Weapon current = player.currentWeapon;
        int lrmRounds = player.weapons[2].crit.usingAmmo.ammoRounds;
        int gaussRounds = player.weapons[3].crit.usingAmmo.ammoRounds;

        // A two-frame hold fires all four: the beam is on, the other three have just restarted
        // their recharge and each ammo bin is one round down.
        Trigger(() => target.torso.position, 2);
        Assert.NotNull(player.weapons[0].soloBeam);
        Assert.True(player.weapons.Values.Skip(1).All(w => w.recharge < 0.1f));
        Assert.Equal(lrmRounds - 1, player.weapons[2].crit.usingAmmo.ammoRounds);
        Assert.Equal(gaussRounds - 1, player.weapons[3].crit.usingAmmo.ammoRounds);
        Assert.Same(current, player.currentWeapon);

        // A second pull before the recharge fires nothing more.
        Trigger(() => target.torso.position);
        Assert.Equal(lrmRounds - 1, player.weapons[2].crit.usingAmmo.ammoRounds);
        Assert.Equal(gaussRounds - 1, player.weapons[3].crit.usingAmmo.ammoRounds);

        // NextWeap walks the weapons in order and wraps round.
        foreach (int i in new[] { 1, 2, 3, 0 })
        {
            Game.Press("NextWeap");
            Assert.Same(player.weapons[i], player.currentWeapon);
        }
        Game.Press("FireMode");
        Assert.Equal(Mech.FireMode.Chain, player.fireMode);
    }

    [Fact]
    public void RelaunchingWithTheSameVariantMountsOneSetOfWeaponsThatFire()
    {
        // Loading a second time with the saved variant still on disk must leave 4 weapons, not a
        // second set.
        Launch();
        Game.LoadWorld();
        Game.Press("StartShut");
        Mech player = Scene.main.playerMech;
        Assert.Equal(4, player.weapons.Count);
        // Each weapon needs a fire point and must belong to the mech read after the second load.
        Assert.True(player.weapons.Values.All(w => w.firePoint != null && w.mechOwner == player));
        Game.Press("NextWeap");
        Weapon ppc = player.currentWeapon;
        Assert.Equal(101, ppc.crit.blueprint.id);
        Trigger(() => player.aimPoint.position);
        Assert.Single(ppc.projectiles);

        // In a world without animations a flyout model named by a node is still cached.
        AnimDef[] animations = Main.reader.world.worldAnimation;
        // worldAnimation is restored before the assertion, so a failing check still leaves the
        // world's animations for later tests.
        Main.reader.world.worldAnimation = null;
        ZBallistic.Flyout flyout = new ZBallistic.Flyout { model = "ground" };
        flyout.CacheModels();
        Main.reader.world.worldAnimation = animations;
        Assert.NotNull(flyout.mainModel);
    }

    [Fact]
    public void CriticalHitsPastTheArmourFailPartsUntilTheMechIsDestroyed()
    {
        Mech player = Launch();
        Mech target = TargetInFront(player);
        Game.Press("NextWeap");
        Weapon ppc = player.currentWeapon;
        // At most 30 PPC shots into the centre torso, stopping once the target is destroyed.
        for (int shot = 0; shot < 30 && target.state != Mech.State.Destroyed; shot++)
        {
            // Back to the PPC, recharged and cool enough to stay powered.
            while (player.currentWeapon != ppc) Game.Press("NextWeap");
            // The wait is capped at 1000 frames, so heat that never falls ends the wait instead of
            // hanging the run.
            for (int i = 0; i < 1000 && (ppc.recharge < 1f || player.heat > 100f); i++) Run(1, () => target.torso.position);
            Trigger(() => target.torso.position);
            Run(40, () => target.torso.position);
        }
        Assert.Equal(Mech.State.Destroyed, target.state);
        // Centre torso damage equals that location's whole armour.
        Assert.Equal(target.variant.GetArmor_Total(Critical.ArmorPointLocation.TorsoC), Damage(target, Critical.ArmorPointLocation.TorsoC));
        // Beyond the armour the engine has failed, the mech is unpowered and it holds no target.
        Assert.False(target.variant.engine.functional);
        Assert.False(target.power);
        Assert.Null(target.target);
    }

    [Fact]
    public void ShotsWearDownTheTowerUntilItBreaks()
    {
        Mech player = Launch();
        TargetInFront(player);
        // Found by its animation name; its live node is the instance's transform.
        AnimDef tower = player.world.world.worldAnimation.First(a => a.anim_name.name == "tower");
        Transform node = tower.defInstance.transform;
        Func<Vector3> aim = () => node.position + Vector3.up * 10f;
        // Three presses from the laser reach the Gauss.
        Game.Press("NextWeap");
        Game.Press("NextWeap");
        Game.Press("NextWeap");
        Weapon gauss = player.currentWeapon;
        Assert.Equal(102, gauss.crit.blueprint.id);

        Trigger(aim);
        Run(30, aim);
        // Expects a starting health of 40: one slug takes its ammo's customFloat1 and the tower
        // still stands.
        Assert.Equal(40f - gauss.crit.usingAmmo.blueprint.customFloat1, tower.health);
        Assert.True(node.gameObject.activeInHierarchy);

        // One volley of every weapon finishes it.
        Game.Press("FireMode");
        // Group fire is on; waiting the Gauss recharge in frames readies it for the volley.
        Run(Mathf.CeilToInt(1f / gauss.def.fire_rate / PlayerLoop.frameStep), aim);
        Trigger(aim);
        Run(100, aim);
        // Health stops at exactly 0 rather than going below.
        Assert.Equal(0f, tower.health);
        // The node turns inactive only after further frames, within five here.
        PlayerLoop.Run(5);
        Assert.False(node.gameObject.activeInHierarchy);
    }
}
