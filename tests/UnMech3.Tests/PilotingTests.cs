/*
 * Each test feeds keys, buttons and mouse axes through Input and Game.Press, steps the game with
 * PlayerLoop, and reads the results off the player Mech and its MovementNode. Launch loads a
 * world, deletes every other mech and runs 100 frames, so each test pilots a lone player mech. The
 * mech starts powered down, and each StartShut press toggles power. Tests that change shared
 * statics (criticals on Main.lastMechlabVariant, the DEV tuning controls, MainUI.mainUI,
 * Application.quitRequested) put them back in finally blocks so later tests do not inherit them.
 */
using System.Linq;
using UnityEngine;
using Xunit;

// Piloting the player's mech with fed keys and mouse (throttle, jets, MASC, power, torso twist, cameras,
// the DEV tuning panel, F4 and Escape), through Main.LoadWorld on the stand-in install.
public class PilotingTests
{
    /// <summary>
    /// Loads the world and returns the player mech with no other mech left in the scene, after 100
    /// idle frames.
    /// </summary>
    static Mech Launch()
    {
        Main main = Game.LoadWorld();
        Mech player = main.playerMech;
        // ToList takes a snapshot first, so Del never runs while main.mechs is being enumerated.
        foreach (Mech m in main.mechs.Where(m => m != null && m != player).ToList()) m.Del();
        PlayerLoop.Run(100);
        return player;
    }

    /// <summary>
    /// Sets both mouse axes again on every frame and runs that frame. At the default sensitivity of
    /// 1, the twist grows by the axis value each frame: Mouse(2, 1, 10) gives a twist of (20, 10).
    /// </summary>
    static void Mouse(float x, float y, int frames)
    {
        for (int i = 0; i < frames; i++)
        {
            Input.SetAxis("Mouse X", x);
            Input.SetAxis("Mouse Y", y);
            PlayerLoop.RunFrame();
        }
    }

    [Fact]
    public void PilotWalksOnAPresetJumpsOnJetFuelEngagesMascAndPowersDown()
    {
        // Boots without a world so that parts can be fitted to the mechlab variant before Launch
        // builds the player from it.
        Game.Boot();
        Variant v = Main.lastMechlabVariant;
        // Fits item 509 to the right torso and item 510 to each leg. The second test has none of
        // these, and there Jump and MASC do nothing even when powered.
        Critical[] fitted = { Critical.Add(v, Main.vault.GetFromID(509), Critical.MechPart.TorsoR),
            Critical.Add(v, Main.vault.GetFromID(510), Critical.MechPart.LegL), Critical.Add(v, Main.vault.GetFromID(510), Critical.MechPart.LegR) };
        try
        {
            Mech player = Launch();
            MovementNode node = player.mNode;
            // The mech is unpowered after Launch, so this press powers it up.
            Game.Press("StartShut");
            Assert.True(player.power);
            PlayerLoop.Run(100);
            Game.Press("CMD_THROTTLE5");
            // Preset 5 sets the target to 0.4 of top forward speed; the second test shows preset 6
            // gives 0.5.
            Assert.Equal(node.topForwardSpeed * 0.4f, node.speedTarget, 3);
            PlayerLoop.Run(250);
            // After 250 frames the speed has reached the target.
            Assert.Equal(node.speedTarget, node.speed, 3);
            Assert.Equal(2f, player.jumpjetFuel);

            float groundY = node.transform.position.y;
            // Holding Jump for 25 frames lifts the mech more than 1 unit and burns about half of
            // the 2 units of fuel.
            Game.Press("Jump", 25);
            Assert.True(node.airborne);
            Assert.True(node.transform.position.y > groundY + 1);
            Assert.InRange(player.jumpjetFuel, 1.45f, 1.52f);

            float top = node.topForwardSpeed;
            Game.Press("MASC");
            Assert.True(player.mascEngaged);
            PlayerLoop.Run(100);
            // After 100 frames of MASC, top speed is more than 1.5 above its earlier value.
            Assert.True(node.topForwardSpeed > top + 1.5f);

            // Power is cut while the mech may still be moving. Within 300 frames it has landed and
            // stopped, and over 20 more frames it does not move.
            Game.Press("StartShut");
            Assert.False(player.power);
            PlayerLoop.Run(300);
            Assert.False(node.airborne);
            Assert.Equal(0f, node.speed);
            Vector3 at = node.transform.position;
            PlayerLoop.Run(20);
            Assert.Equal(at, node.transform.position);
        }
        finally
        {
            // Runs even when an assertion fails, so the three fitted criticals lose their owner
            // and the shared variant is left without them.
            foreach (Critical c in fitted) c.owner = null;
        }
    }

    [Fact]
    public void ThrottleHoldOverridesPresetsReverseMirrorsAndAPoweredDownMechIgnoresTheControls()
    {
        Mech player = Launch();
        MovementNode node = player.mNode;
        // The mech is still unpowered here, so the throttle, turn and jump inputs below change
        // nothing.
        float heading = node.nodeDirection;
        Game.Press("CMD_THROTTLE0");
        Game.Press("CMD_TURN_LEFT", 20);
        Game.Press("Jump", 20);
        Assert.Equal(0f, node.speedTarget);
        Assert.Equal(heading, node.nodeDirection);
        Assert.False(node.airborne);

        // This press powers the mech up. Jump and MASC still do nothing because nothing is fitted
        // for them, and top speed is unchanged.
        Game.Press("StartShut");
        Game.Press("Jump", 20);
        Assert.False(node.airborne);
        float top = node.topForwardSpeed;
        Game.Press("MASC");
        Assert.False(player.mascEngaged);
        Assert.Equal(top, node.topForwardSpeed);

        Game.Press("CMD_THROTTLE6");
        Assert.Equal(top * 0.5f, node.speedTarget, 3);
        // Reverse keeps the fraction and switches to top backward speed (0.5 of it here); a second
        // press switches back to 0.5 of top forward speed.
        Game.Press("CMD_THROTTLE_REV");
        Assert.Equal(node.topBackwardSpeed * 0.5f, node.speedTarget, 3);
        Game.Press("CMD_THROTTLE_REV");
        Assert.Equal(top * 0.5f, node.speedTarget, 3);

        // Holding throttle-down overrides the preset and drives the target to full reverse.
        // Releasing it drops the target to 0 and leaves constant throttle off.
        Input.SetButton("CMD_THROTTLE_DN", true);
        PlayerLoop.Run(5);
        Assert.Equal(node.topBackwardSpeed, node.speedTarget);
        Input.SetButton("CMD_THROTTLE_DN", false);
        PlayerLoop.RunFrame();
        Assert.Equal(0f, node.speedTarget);
        Assert.False(node.constantThrottle);
    }

    [Fact]
    public void MouseTwistsTheLockedTorsoRecentresTheCursorAndXCamCyclesTheViews()
    {
        Mech player = Launch();
        Game.Press("StartShut");
        // Moves the cursor off centre so that the recentring done by the freelook press can be
        // seen.
        MouseWrapper.SetMouse(10, 10);
        Game.Press("CMD_FREELOOK");
        Assert.True(player.torsoTwistLock);
        Assert.Equal(new Vector2(Camera.main.pixelWidth / 2, Camera.main.pixelHeight / 2), MouseWrapper.GetMouseOSPosition());

        Mouse(2, 1, 10);
        // Ten frames of (2, 1) give a twist of (20, 10): x takes the horizontal axis and y the
        // vertical one.
        Assert.Equal(new Vector3(20, 10, 0), new Vector3(player.torsoTwist.x, player.torsoTwist.y, 0));
        PlayerLoop.Run(100);
        // After 100 frames the torso has turned to the twist, with twist.y as pitch and twist.x as
        // yaw, and the camera looks along the torso's back axis.
        Assert.True(Quaternion.Angle(Quaternion.Euler(10, 20, 0), player.torso.localRotation) < 0.5f);
        Assert.True(Vector3.Angle(-player.torso.forward, Camera.main.transform.forward) < 2);
        // Fifty more units upward would take y to 60, but the twist stops at the chassis'
        // torso_limits.z.
        Mouse(0, 5, 10);
        Assert.Equal(player.variant.mechDefinition.torso_limits.z, player.torsoTwist.y);

        Transform body = player.mNode.transform;
        // XCam cycles First, then ThirdSide, then ThirdHigh and back to First. The side view sits
        // more than 5 units behind the body, and the high view at least 5 units above the side
        // view.
        Game.Press("XCam");
        Assert.Equal(Mech.CameraMode.ThirdSide, player.cameraMode);
        PlayerLoop.Run(100);
        Vector3 side = Camera.main.transform.position - body.position;
        Assert.True(Vector3.Dot(side, body.forward) < -5);
        Game.Press("XCam");
        Assert.Equal(Mech.CameraMode.ThirdHigh, player.cameraMode);
        PlayerLoop.Run(100);
        Assert.True((Camera.main.transform.position - body.position).y > side.y + 5);
        Game.Press("XCam");
        Assert.Equal(Mech.CameraMode.First, player.cameraMode);

        // A second press unlocks the twist, so mouse input no longer changes it and x stays at 20.
        Game.Press("CMD_FREELOOK");
        Assert.False(player.torsoTwistLock);
        Mouse(-5, 0, 5);
        Assert.Equal(20f, player.torsoTwist.x);
        // Holding the freelook button for 40 frames locks the twist, and releasing it unlocks it
        // again.
        Input.SetButton("CMD_FREELOOK", true);
        PlayerLoop.Run(40);
        Assert.True(player.torsoTwistLock);
        Input.SetButton("CMD_FREELOOK", false);
        PlayerLoop.RunFrame();
        Assert.False(player.torsoTwistLock);
    }

    [Fact]
    public void DevPanelSlidersAndToggleRetuneTheMouseTwist()
    {
        Mech player = Launch();
        AllebexStuff dev = Scene.dev;
        try
        {
            // The slider and toggle write Main's static tuning fields, and the sensitivity label
            // shows the new value.
            Scene.Slide("DEV tuning/torsoTwistMouseSens", 3);
            Game.Click("DEV tuning/invertY");
            Scene.Slide("DEV tuning/appliedTorsoTwist", 4);
            Assert.Equal(3f, Main.torsoTwistMouseSens);
            Assert.Equal("3", dev.torsoTwistMouseSensText.text);
            Assert.True(Main.invertY);
            Assert.Equal(4f, Main.appliedTorsoTwist);

            Game.Press("StartShut");
            Game.Press("CMD_FREELOOK");
            Mouse(1, 1, 5);
            // Five frames of (1, 1) at sensitivity 3 give 15 on each axis; invertY flips the
            // vertical one to -15.
            Assert.Equal(new Vector3(15, -15, 0), new Vector3(player.torsoTwist.x, player.torsoTwist.y, 0));
        }
        finally
        {
            // Puts the DEV controls back to sensitivity 1, no inversion and 10, the values the
            // torso test's numbers rely on.
            dev.torsoTwistMouseSens.value = 1;
            dev.invertY.isOn = false;
            dev.appliedTorsoTwist.value = 10;
        }
    }

    [Fact]
    public void F4SlowsTimeWhileHeldAndEscapeQuitsOnlyWithoutUI()
    {
        Launch();
        // Holding F4 sets the time scale to 0.25, so each frame advances a quarter of
        // PlayerLoop.frameStep; releasing it restores full steps.
        Input.SetKey(KeyCode.F4, true);
        PlayerLoop.Run(2);
        Assert.Equal(0.25f, Time.timeScale);
        Assert.Equal(PlayerLoop.frameStep * 0.25f, Time.deltaTime, 5);
        Input.SetKey(KeyCode.F4, false);
        PlayerLoop.Run(2);
        Assert.Equal(PlayerLoop.frameStep, Time.deltaTime, 5);

        // Escape does not request a quit while MainUI.mainUI is set; with it cleared, the same key
        // press does.
        Input.SetKey(KeyCode.Escape, true);
        PlayerLoop.RunFrame();
        Input.SetKey(KeyCode.Escape, false);
        Assert.False(Application.quitRequested);
        MainUI.mainUI = null;
        try
        {
            Input.SetKey(KeyCode.Escape, true);
            PlayerLoop.RunFrame();
            Input.SetKey(KeyCode.Escape, false);
            Assert.True(Application.quitRequested);
        }
        finally
        {
            // Restores the UI from the scene and clears the quit flag so later tests start with
            // neither changed.
            MainUI.mainUI = Scene.mainUI;
            Application.quitRequested = false;
        }
    }
}
