using UnityEngine;

/// <summary>
/// LinearSheath
/// A sheath that takes a LinearBayonet along a straight track through its mouth.
/// Its origin is the mouth and its forward axis runs down the track.
/// A SheathTrigger on the mouth collider hands it the bayonet.
/// </summary>
public class LinearSheath : MonoBehaviour
{
    [Tooltip("Outputs sheathing events to the Unity console.")]
    public bool DebugMode = false;

    [Tooltip("Open while empty; Sheathed while a bayonet sits in the track.")]
    public SheathState CurrentState = SheathState.Open;

    [Tooltip("The bayonet in this sheath, assigned by the SheathTrigger as it enters.")]
    public LinearBayonet Bayonet;

    public enum SheathState
    {
        Open,      // Empty, a bayonet may enter.
        Sheathed   // A bayonet sits in the track.
    }

    /// <summary>
    /// Makes the physics ignore (or stop ignoring) collisions between every collider of the sheath
    /// and every collider of its Bayonet, so the blade can slide in.
    /// </summary>
    public void SetCollidersIgnore(bool ignore)
    {
        if (Bayonet == null)
        {
            return;
        }

        foreach (Collider sheathCollider in GetComponentsInChildren<Collider>())
        {
            foreach (Collider bayonetCollider in Bayonet.GetComponentsInChildren<Collider>())
            {
                Physics.IgnoreCollision(sheathCollider, bayonetCollider, ignore);
            }
        }

        if (DebugMode)
            Debug.Log("[LinearSheath] Colliders ignore " + Bayonet.gameObject.name + ": " + ignore);
    }
}
