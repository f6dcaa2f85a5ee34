/*
 * Checks that a bayonet entering a sheath's mouth trigger is sheathed only when the entering
 * collider is its tip and its angle, state and mount allow it. Build gives the sheath a collider
 * and a child "Mouth" whose SheathTrigger links back to the sheath. The bayonet is yawed 30
 * degrees, held by a hand, and given a child collider named "Cube Tip". Enter sends OnTriggerEnter
 * to the mouth with that collider.
 */
using System;
using FistVR;
using UnityEngine;
using Xunit;

public class SheathTests
{
    static (LinearSheath, LinearBayonet, Collider) Build()
    {
        GameObject sheathObject = new GameObject("Sheath");
        sheathObject.AddComponent<Collider>();
        LinearSheath sheath = sheathObject.AddComponent<LinearSheath>();
        GameObject mouth = Scene.Make("Mouth", sheathObject);
        mouth.AddComponent<SheathTrigger>().Sheath = sheath;

        GameObject bayonetObject = new GameObject("Bayonet");
        // A 30-degree yaw is accepted while a 45-degree yaw in AnythingElse is refused, so the
        // allowed misalignment lies between those two values.
        bayonetObject.transform.localRotation = Quaternion.Euler(new Vector3(0f, 30f, 0f));
        LinearBayonet bayonet = bayonetObject.AddComponent<LinearBayonet>();
        bayonet.m_hand = new GameObject("Hand").AddComponent<FVRViveHand>();
        Collider tip = Scene.Make("Cube Tip", bayonetObject).AddComponent<Collider>();
        return (sheath, bayonet, tip);
    }

    /// <summary>
    /// Finds the mouth by the name Build gave it.
    /// </summary>
    static void Enter(LinearSheath sheath, Collider tip) => sheath.transform.Find("Mouth").gameObject.SendMessage("OnTriggerEnter", tip);

    [Fact]
    public void AlignedTip_SheathsTheBayonet()
    {
        (LinearSheath sheath, LinearBayonet bayonet, Collider tip) = Build();
        Enter(sheath, tip);
        Assert.Same(bayonet, sheath.Bayonet);
        // A successful sheathing is expected to ignore collisions between sheath and tip, reparent
        // the bayonet, square its forward with the sheath's (dot product 1), and release the hand.
        Assert.True(Physics.GetIgnoreCollision(sheath.GetComponent<Collider>(), tip));
        Assert.Same(sheath.transform, bayonet.transform.parent);
        Assert.Equal(1f, Vector3.Dot(sheath.transform.forward, bayonet.transform.forward), 4);
        Assert.Null(bayonet.m_hand);
        Assert.Equal(LinearBayonet.BayonetState.Sheathed, bayonet.CurrentState);
        Assert.Equal(LinearSheath.SheathState.Sheathed, sheath.CurrentState);
    }

    [Fact]
    public void AnythingElse_IsLeftAlone()
    {
        // Each case breaks one condition of the accepted setup: the collider is not a tip, the
        // bayonet is already sheathed, the bayonet is mounted, the yaw is 45 degrees, or the
        // sheath is already full.
        Action<LinearSheath, LinearBayonet, Collider>[] cases =
        {
            (s, b, tip) => tip.gameObject.name = "Cube Handle",
            (s, b, tip) => b.CurrentState = LinearBayonet.BayonetState.Sheathed,
            (s, b, tip) => b.curMount = new GameObject("Mount").AddComponent<FVRFireArmAttachmentMount>(),
            (s, b, tip) => b.transform.localRotation = Quaternion.Euler(new Vector3(0f, 45f, 0f)),
            (s, b, tip) => s.CurrentState = LinearSheath.SheathState.Sheathed,
        };
        foreach (var change in cases)
        {
            (LinearSheath sheath, LinearBayonet bayonet, Collider tip) = Build();
            change(sheath, bayonet, tip);
            Enter(sheath, tip);
            Assert.Null(sheath.Bayonet);
            Assert.Null(bayonet.transform.parent);
            Assert.False(Physics.GetIgnoreCollision(sheath.GetComponent<Collider>(), tip));
        }
    }
}
