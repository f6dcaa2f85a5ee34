/*
 * Tests a selector-switch component that sits under a closed-bolt weapon. They check that it finds
 * the weapon on Awake, shows the weapon's fire-selector mode as the z rotation of its lever, and
 * steps through the modes on each tap. Build places each mode at 90 degrees times its index, so an
 * expected angle is 90 × the mode index unless ModePositions overrides it. Unity messages are sent
 * by hand with SendMessage, so Awake must come before any tap or Update. Console output is
 * captured to check the warning and the sound calls.
 */
using FistVR;
using UnityEngine;
using Xunit;

public class SafetyTests
{
    /// <summary>
    /// Mode i gets ModeType cast from i and SelectorPosition 90·i, so the default three modes sit
    /// at 0, 90 and 180 degrees.
    /// </summary>
    static ClosedBoltSyncSafety Build(int modes = 3)
    {
        GameObject rifle = new GameObject("Rifle");
        ClosedBoltWeapon weapon = rifle.AddComponent<ClosedBoltWeapon>();
        weapon.FireSelector_Modes = new ClosedBoltWeapon.FireSelectorMode[modes];
        for (int i = 0; i < modes; i++)
        {
            weapon.FireSelector_Modes[i] = new ClosedBoltWeapon.FireSelectorMode { ModeType = (ClosedBoltWeapon.FireSelectorModeType)i, SelectorPosition = 90f * i };
        }
        // The switch is a child of the rifle, so GetComponentInParent called from it reaches the
        // weapon.
        GameObject switchObject = Scene.Make("Switch", rifle);
        ClosedBoltSyncSafety safety = switchObject.AddComponent<ClosedBoltSyncSafety>();
        safety.SelectorSwitch = Scene.Make("Lever", switchObject).transform;
        return safety;
    }

    static float Angle(ClosedBoltSyncSafety safety) => safety.SelectorSwitch.localRotation.eulerAngles.z;

    [Fact]
    public void Awake_FindsWeaponAndSwitchFollowsModeChangedElsewhere()
    {
        ClosedBoltSyncSafety safety = Build();
        ClosedBoltWeapon weapon = safety.GetComponentInParent<ClosedBoltWeapon>();
        weapon.FireSelectorModeIndex = 1;
        // The index is set before Awake, so Awake is expected both to find the weapon and to turn
        // the lever to mode 1's 90 degrees.
        safety.gameObject.SendMessage("Awake");
        Assert.Same(weapon, safety.Weapon);
        Assert.Equal(90f, Angle(safety), 2);

        weapon.FireSelectorModeIndex = 2;
        // The mode changes without going through the switch, and Update alone must carry the lever
        // to 180.
        safety.gameObject.SendMessage("Update");
        Assert.Equal(180f, Angle(safety), 2);
    }

    [Fact]
    public void NoWeapon_WarnsAndDoesNothing()
    {
        // The object has no parent, so no weapon can be found above it.
        ClosedBoltSyncSafety safety = new GameObject("Loose switch").AddComponent<ClosedBoltSyncSafety>();
        string output = Scene.Capture(() =>
        {
            safety.gameObject.SendMessage("Awake");
            safety.SimpleInteraction(null);
            safety.gameObject.SendMessage("Update");
        });
        // The one warning must be all the output, so the tap and Update must write nothing.
        Assert.Equal("Warning: [ClosedBoltSyncSafety] No ClosedBoltWeapon found for Loose switch", output.Trim());
    }

    [Fact]
    public void Tap_CyclesModesWithWrapAround()
    {
        ClosedBoltSyncSafety safety = Build();
        safety.gameObject.SendMessage("Awake");
        // From mode 0, three taps go to 1, then 2, then wrap to 0, and each tap must play the
        // rifle's fire-selector sound.
        foreach (int expected in new[] { 1, 2, 0 })
        {
            string output = Scene.Capture(() => safety.SimpleInteraction(null));
            Assert.Equal(expected, safety.Weapon.FireSelectorModeIndex);
            Assert.Equal(90f * expected, Angle(safety), 2);
            Assert.Contains("[Sound] FireSelector on Rifle", output);
        }
    }

    [Fact]
    public void Tap_NeverToSafeWhileAKLockHoldsBoltBack_NorWithOneMode()
    {
        ClosedBoltSyncSafety safety = Build();
        ClosedBoltWeapon weapon = safety.GetComponentInParent<ClosedBoltWeapon>();
        // The bolt is placed at z −0.1, behind the lock point at −0.05, so the tap that would wrap
        // from mode 2 to 0 is expected to be refused.
        weapon.Bolt = Scene.Make("Bolt", weapon.gameObject, new Vector3(0f, 0f, -0.1f)).AddComponent<ClosedBolt>();
        weapon.Bolt.UsesAKSafetyLock = true;
        weapon.Bolt.Point_Bolt_SafetyLock = Scene.Make("Lock", weapon.gameObject, new Vector3(0f, 0f, -0.05f)).transform;
        weapon.FireSelectorModeIndex = 2;
        safety.gameObject.SendMessage("Awake");

        safety.SimpleInteraction(null);
        Assert.Equal(2, weapon.FireSelectorModeIndex);
        // Once the bolt is at zero, ahead of the lock point, the same tap is expected to wrap to
        // 0.
        weapon.Bolt.transform.localPosition = Vector3.zero;
        safety.SimpleInteraction(null);
        Assert.Equal(0, weapon.FireSelectorModeIndex);

        // With a single mode, a tap must write nothing at all, not even the sound.
        ClosedBoltSyncSafety single = Build(1);
        single.gameObject.SendMessage("Awake");
        Assert.Equal("", Scene.Capture(() => single.SimpleInteraction(null)));
    }

    [Fact]
    public void ModePositions_WinWhereTheyCoverTheMode()
    {
        ClosedBoltSyncSafety safety = Build();
        // ModePositions covers only modes 0 and 1, so mode 2 is expected to fall back to its
        // SelectorPosition of 180.
        safety.ModePositions = new[] { 10f, 20f };
        safety.gameObject.SendMessage("Awake");
        Assert.Equal(10f, Angle(safety), 2);
        safety.SimpleInteraction(null);
        Assert.Equal(20f, Angle(safety), 2);
        safety.SimpleInteraction(null);
        Assert.Equal(180f, Angle(safety), 2);
    }
}
