/*
 * Cycles a closed-bolt weapon's fire selector each time this object gets a simple interaction, and
 * keeps a separate switch transform posed to match the weapon's current mode. Awake finds the
 * weapon, either from the field or from a parent, records its mode index and poses the switch.
 * SimpleInteraction moves to the next mode, wrapping back to the first, sends it through the
 * weapon's flag-dictionary configuration and plays selector audio. Update polls the weapon every
 * frame, so a mode change made by other means also moves the switch. m_lastModeIndex is the state
 * these paths share, and both end in UpdateVisualPosition.
 */
using FistVR;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// ClosedBoltSyncSafety
/// Allows a closed-bolt weapon's fire selector to be manipulated both via the native
/// primary handle and via an interactive, independent external physical safety switch.
/// The fire selector state is decoupled from specific overhead switch hardware.
/// </summary>
public class ClosedBoltSyncSafety : FVRInteractiveObject
{
    [Tooltip("Reference to the ClosedBoltWeapon. If unassigned, will be retrieved from parents.")]
    public ClosedBoltWeapon Weapon;

    [Tooltip("The visual transform of this external safety switch.")]
    public Transform SelectorSwitch;

    [Tooltip("Explicit positions for this switch per mode. If left empty, will use the weapon's SelectorPosition values.")]
    public float[] ModePositions;

    [Tooltip("Axis of rotation or translation for the external switch.")]
    public FVRPhysicalObject.Axis Axis = FVRPhysicalObject.Axis.Z;

    [Tooltip("Interpolation style (Rotation or Translate) for the external switch.")]
    public FVRPhysicalObject.InterpStyle InterpStyle = FVRPhysicalObject.InterpStyle.Rotation;

    [Tooltip("Outputs mode switching and synchronization events to the Unity console.")]
    public bool EnableDebugLogging = false;

    /// <summary>
    /// Mode index currently shown on the switch. Update compares it against the weapon's own index
    /// to notice changes made elsewhere.
    /// </summary>
    private int m_lastModeIndex;
    /// <summary>
    /// Set only once a weapon has been found. While it is false, SimpleInteraction and Update do
    /// nothing.
    /// </summary>
    private bool m_isInitialized = false;
    /// <summary>
    /// Single-key dictionary, created in Awake only when a weapon exists, and reused for every
    /// click. SimpleInteraction reaches it only after the m_isInitialized check.
    /// </summary>
    private Dictionary<string, string> m_flagDic;

    public override void Awake()
    {
        base.Awake();

        if (Weapon == null)
        {
            Weapon = GetComponentInParent<ClosedBoltWeapon>();
        }

        if (Weapon == null)
        {
            Debug.LogWarning("[ClosedBoltSyncSafety] No ClosedBoltWeapon found for " + gameObject.name, this);
            // Returning here leaves m_isInitialized false and m_flagDic null, so this component
            // stays inert.
            return;
        }

        m_flagDic = new Dictionary<string, string>();
        m_lastModeIndex = Weapon.FireSelectorModeIndex;
        m_isInitialized = true;

        UpdateVisualPosition(m_lastModeIndex);
    }

    public override void SimpleInteraction(FVRViveHand hand)
    {
        base.SimpleInteraction(hand);

        // With zero or one mode there is nothing to cycle, so the interaction only runs the base
        // behaviour.
        if (!m_isInitialized || Weapon == null || Weapon.FireSelector_Modes == null || Weapon.FireSelector_Modes.Length <= 1)
        {
            return;
        }

        // Example: with three modes and current index 2, nextIndex becomes 3 and wraps to 0.
        int nextIndex = m_lastModeIndex + 1;
        if (nextIndex >= Weapon.FireSelector_Modes.Length)
        {
            nextIndex = 0;
        }

        // Prevent switching to safe if locked by AK safety and bolt is locked back
        if (Weapon.Bolt != null && Weapon.Bolt.UsesAKSafetyLock && !Weapon.Bolt.IsBoltForwardOfSafetyLock())
        {
            // A blocked step to safe drops the whole click: no audio plays and the index stays
            // put. Clicks keep landing on the same safe step until the bolt moves forward of the
            // lock.
            if (Weapon.FireSelector_Modes[nextIndex].ModeType == ClosedBoltWeapon.FireSelectorModeType.Safe)
            {
                return;
            }
        }

        // Update native fire selector state using native flags dictionary
        m_flagDic["FireSelectorState"] = nextIndex.ToString();
        // The index is applied through the weapon's flag-dictionary configuration under the
        // FireSelectorState key, not assigned directly.
        Weapon.ConfigureFromFlagDic(m_flagDic);
        Weapon.ResetCamBurst();

        // Play native mode switch audio
        Weapon.PlayAudioEvent(FirearmAudioEventType.FireSelector, 1.0f);

        // The index is read back from the weapon instead of using nextIndex, so the switch shows
        // whatever the weapon accepted. Update then finds no difference on the next frame and does
        // not log a second change.
        m_lastModeIndex = Weapon.FireSelectorModeIndex;
        UpdateVisualPosition(m_lastModeIndex);

        if (EnableDebugLogging)
        {
            Debug.Log($"[ClosedBoltSyncSafety] Physical interaction cycled to mode {m_lastModeIndex} on {Weapon.gameObject.name}", this);
        }
    }

    private void Update()
    {
        if (!m_isInitialized || Weapon == null)
        {
            return;
        }

        // Synchronize if fire selector state changes via native controller gesture or handle interaction
        if (Weapon.FireSelectorModeIndex != m_lastModeIndex)
        {
            // Covers mode changes made through the weapon's own handle or controller input, which
            // never pass through SimpleInteraction.
            m_lastModeIndex = Weapon.FireSelectorModeIndex;
            UpdateVisualPosition(m_lastModeIndex);

            if (EnableDebugLogging)
            {
                Debug.Log($"[ClosedBoltSyncSafety] Controller input changed mode to {m_lastModeIndex} on {Weapon.gameObject.name}", this);
            }
        }
    }

    private void UpdateVisualPosition(int modeIndex)
    {
        if (SelectorSwitch == null || Weapon == null)
        {
            return;
        }

        float targetPosition = 0.0f;

        // A per-mode ModePositions entry wins when one exists. An index past the array end falls
        // back to the weapon's SelectorPosition, and 0 is used if neither exists. Example: with
        // two ModePositions entries, index 2 uses mode 2's SelectorPosition.
        if (ModePositions != null && ModePositions.Length > modeIndex && modeIndex >= 0)
        {
            targetPosition = ModePositions[modeIndex];
        }
        else if (Weapon.FireSelector_Modes != null && Weapon.FireSelector_Modes.Length > modeIndex && modeIndex >= 0)
        {
            targetPosition = Weapon.FireSelector_Modes[modeIndex].SelectorPosition;
        }

        // The switch is posed by the weapon's animation helper, using this component's Axis and
        // InterpStyle.
        Weapon.SetAnimatedComponent(SelectorSwitch, targetPosition, InterpStyle, Axis);
    }
}
