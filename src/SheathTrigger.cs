/*
 * Starts sheathing when a bayonet tip collider enters this trigger. A chain of early returns
 * requires an assigned, open sheath, a tip-like collider name and a LinearBayonet parent that is
 * extended and not mounted. Then the two forward vectors must align closely enough. If they do,
 * the bayonet is handed to the sheath, the sheath's colliders are set to ignore, and the bayonet
 * is mounted to the sheath's track with its current hand.
 */
using FistVR;
using UnityEngine;
using System;

/// <summary>
/// SheathTrigger
/// Works alongside any LinearBayonet and LinearSheath assembly.
/// Add to any collider acting as the mouth trigger on a LinearSheath.
/// Designed for easy duplication and scaling for multiple sheaths.
/// </summary>
public class SheathTrigger : MonoBehaviour
{
    [Tooltip("Reference to the LinearSheath controller managing this trigger.")]
    public LinearSheath Sheath;

    [Tooltip("The GameObject name of the bayonet blade tip collider.")]
    public string TipColliderName = "Cube Tip";

    [Tooltip("Minimum directional alignment dot product required to allow sheathing.")]
    public float AlignmentThreshold = 0.75f;

    private void OnTriggerEnter(Collider other)
    {
        if (Sheath == null) return;

        if (Sheath.DebugMode)
            Debug.Log("[SheathTrigger] OnTriggerEnter detected: " + other.gameObject.name);

        if (Sheath.CurrentState != LinearSheath.SheathState.Open)
            return;

        // Accepts TipColliderName, BayonetTip or any name ending in Tip, so TipColliderName adds a
        // match only when it does not itself end in Tip.
        if (other.gameObject.name != TipColliderName && other.gameObject.name != "BayonetTip" && !other.gameObject.name.EndsWith("Tip"))
            return;

        LinearBayonet bayonet = other.GetComponentInParent<LinearBayonet>();
        if (bayonet == null) return;

        if (bayonet.CurrentState != LinearBayonet.BayonetState.Extended)
            return;

        // A bayonet already on a mount is skipped, so an inserted blade is not mounted a second
        // time.
        if (bayonet.curMount != null)
            return;

        // Both vectors are unit length, so dot is the cosine of the angle between them. With a
        // threshold of 0.75 the test passes only under about 41 degrees, and 0.75 itself fails
        // because the check is strict.
        float dot = Vector3.Dot(Sheath.transform.forward, bayonet.transform.forward);
            
        if (Sheath.DebugMode)
            Debug.Log("[SheathTrigger] Tip detected. Alignment Dot: " + dot);

        if (dot > AlignmentThreshold)
        {
            if (Sheath.DebugMode)
                Debug.Log("[SheathTrigger] Alignment valid. Mounting bayonet to track.");

            // The sheath learns its bayonet and ignores collisions before the mount call.
            Sheath.Bayonet = bayonet;
            Sheath.SetCollidersIgnore(true);
            bayonet.MountToTrackForInsertion(Sheath, bayonet.m_hand);
        }
    }
}
