using FistVR;
using UnityEngine;

/// <summary>
/// LinearBayonet
/// A bayonet that can sit on a gun's mount or slide into a LinearSheath along its track.
/// </summary>
public class LinearBayonet : FVRFireArmAttachment
{
    [Tooltip("Extended while the blade is out; Sheathed while it sits in a sheath.")]
    public BayonetState CurrentState = BayonetState.Extended;

    public enum BayonetState
    {
        Extended,  // Blade out, free or on a mount.
        Sheathed   // Sitting in a LinearSheath's track.
    }

    /// <summary>
    /// Lets go of the bayonet from the hand holding it, parents it to the sheath lined up with the
    /// sheath's axis at the mouth, and moves both to their sheathed state, so a SheathTrigger leaves
    /// them alone from then on.
    /// </summary>
    public void MountToTrackForInsertion(LinearSheath sheath, FVRViveHand hand)
    {
        if (hand != null)
        {
            ForceBreakInteraction();
        }

        transform.parent = sheath.transform;
        transform.localPosition = Vector3.zero;
        transform.localRotation = Quaternion.identity;

        CurrentState = BayonetState.Sheathed;
        sheath.CurrentState = LinearSheath.SheathState.Sheathed;

        if (sheath.DebugMode)
            Debug.Log("[LinearBayonet] " + gameObject.name + " mounted to the track of " + sheath.gameObject.name);
    }
}
