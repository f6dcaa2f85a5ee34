/*
 * Drives a pistol's barrel, rotating bolt, elevator and visible proxy cartridge from the slide's
 * position through a five-state cycle. Update turns the slide's local Z into rearward progress s,
 * with 0 at forward and 1 at rear, and advances the state machine. LateUpdate then places the
 * proxy round along three waypoints for the same state and s. While the slide is held back through
 * the handgun's slide-release calls, the barrel returns and the elevator rises at timed rates;
 * after that the slide is let go forward. At recoil start the chambered round is taken out of the
 * chamber. It goes back only to be ejected once the barrel is forward, or it is restored if recoil
 * aborts or the component is reset or disabled.
 */
using FistVR;
using UnityEngine;

/// <summary>
/// MarsPistolController
/// Universal plug-and-play recoil and cycle controller for tilting-barrel pistols
/// (e.g., MARS Auto-9 and complex designs like the Webley-Fosbery MARS).
/// Coordinates the slide's rearward kinematics with the barrel translation,
/// elevator cartridge lift, and slide forward chambering.
/// </summary>
public class MarsPistolController : MonoBehaviour
{
    [Header("Component References")]
    [Tooltip("The main Handgun component on this weapon.")]
    public Handgun Handgun;

    [Tooltip("The HandgunSlide component on this weapon.")]
    public HandgunSlide Slide;

    [Tooltip("The physical barrel transform that recoils linearly with the slide.")]
    public Transform Barrel;

    [Tooltip("The elevator lift mechanism transform.")]
    public Transform Elevator;

    [Header("Rotating Bolt Settings")]
    [Tooltip("The rotating bolt transform (with rear wings) childed under the slide.")]
    public Transform Bolt;

    [Header("Barrel Travel Coordinates")]
    [Tooltip("Local position of the barrel when fully forward in battery.")]
    public Vector3 BarrelLocalPos_Forward;

    [Tooltip("Local position of the barrel when fully recoiled to the rear.")]
    public Vector3 BarrelLocalPos_Rear;

    [Tooltip("Local Euler angles (if rotating) or local position (if translating) of the elevator when lowered.")]
    public Vector3 ElevatorLocal_Down;

    [Tooltip("Local Euler angles (if rotating) or local position (if translating) of the elevator when lifted.")]
    public Vector3 ElevatorLocal_Up;

    [Header("Cartridge Waypoint Transforms")]
    [Tooltip("Position where the cartridge sits at the top of the magazine before extraction.")]
    public Transform RoundPos_Magazine;

    [Tooltip("Transform childed directly under the Lifter where the cartridge nests inside the cradle.")]
    public Transform RoundPos_OnLifter;

    [Tooltip("Position where the cartridge is fully seated inside the chamber.")]
    public Transform RoundPos_Chamber;

    [Header("Audio Events")]
    [Tooltip("Audio event played when the elevator raises a cartridge.")]
    public AudioEvent AudioElevatorUp;

    [Tooltip("Audio event played when the elevator drops back down.")]
    public AudioEvent AudioElevatorDown;

    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;

    [Tooltip("Whether the bolt and rear wings rotate during unlocking and locking.")]
    public bool UsesRotatingBolt = true;

    [Tooltip("Local Euler angles of the bolt when locked in battery.")]
    public Vector3 BoltLocalRot_Locked = Vector3.zero;

    [Tooltip("Local Euler angles of the bolt when unlocked at the rear.")]
    public Vector3 BoltLocalRot_Unlocked = new Vector3(0f, 0f, 45f);

    [Range(0.5f, 0.95f)]
    [Tooltip("Slide rearward progress where the bolt begins rotating to unlock.")]
    public float BoltUnlockThreshold = 0.8f;

    [Tooltip("Speed at which the barrel returns forward under its own spring tension.")]
    public float BarrelReturnSpeed = 12.0f;

    [Header("Elevator Motion Settings")]
    [Tooltip("Whether the elevator moves via rotation (pivoting on an axle) or linear translation.")]
    public ElevatorMotionType ElevatorMotion = ElevatorMotionType.Rotation;

    [Tooltip("Speed at which the elevator raises the fresh cartridge.")]
    public float ElevatorLiftSpeed = 15.0f;

    [Tooltip("Speed at which the elevator drops back down after chambering.")]
    public float ElevatorDropSpeed = 15.0f;

    [Header("Feeding Parametrization")]
    [Range(0.01f, 0.5f)]
    [Tooltip("Slide rearward threshold where the bolt claws start pulling the cartridge backward from the magazine.")]
    public float ExtractionThreshold = 0.05f;

    [Header("Editor Testing Controls")]
    [Tooltip("Check this box during Play Mode to trigger an automated recoil preview.")]
    public bool TriggerRecoilTest = false;

    [Tooltip("Speed at which the slide translates during editor preview testing.")]
    public float SimulationSlideSpeed = 8.0f;

    public enum ElevatorMotionType
    {
        Rotation,
        Translation
    }

    public enum MarsState
    {
        LockedForward,     // Fully in battery, barrel locked to slide.
        Recoiling,         // Slide moves rearward, barrel follows locked.
        BarrelReturning,   // Bolt unlocked/rotated, barrel returns forward.
        ElevatorLifting,   // Barrel in battery, elevator raises fresh cartridge.
        SlideReturning     // Slide returns forward, chambers round, drops elevator, cycle ends.
    }

    /// <summary>
    /// Current cycle phase. Only TransitionToState and ResetMechanisms change it.
    /// </summary>
    private MarsState _currentState = MarsState.LockedForward;
    /// <summary>
    /// Barrel position with 1 at forward and 0 at rear, the reverse of slide progress s.
    /// </summary>
    private float _currentBarrelProgress = 1.0f;
    /// <summary>
    /// Elevator pose with 0 lowered and 1 raised.
    /// </summary>
    private float _currentElevatorProgress = 0.0f;
    /// <summary>
    /// Keeps ExtractRound to one call per recoil. It is cleared each frame in LockedForward and by
    /// ResetMechanisms.
    /// </summary>
    private bool _hasExtractedThisCycle = false;

    /// <summary>
    /// Slide Z endpoints, captured in Start, that every s value is measured between.
    /// </summary>
    private float _slideZ_forward = 0.0f;
    private float _slideZ_rear = 0.0f;
    /// <summary>
    /// Proxy round found by child name and cached. LateUpdate retries the lookup while it is null.
    /// </summary>
    private FVRFirearmMovingProxyRound _cachedProxy = null;
    /// <summary>
    /// Set by SimulateRecoilCycle and cleared when a cycle completes or on reset. While set, Update
    /// moves the slide itself and recoil cannot abort.
    /// </summary>
    private bool _isSimulatingRecoil = false;

    // Interception state variables to prevent native ejection races during recoil
    /// <summary>
    /// While this holds a round, that round is out of the chamber. It goes back through delayed
    /// ejection or restore, and both clear this field so it is handled once.
    /// </summary>
    private FVRFireArmRound _interceptedChamberRound = null;
    /// <summary>
    /// Stored with the held round so its spent flag returns with it on ejection or restore.
    /// </summary>
    private bool _interceptedChamberWasSpent = false;

    private void Awake()
    {
        if (Handgun == null)
        {
            Handgun = GetComponent<Handgun>();
        }

        if (Slide == null)
        {
            Slide = GetComponentInChildren<HandgunSlide>();
        }

        if (Handgun != null)
        {
            // Bypass native tilting barrel X-axis receiver manipulations
            Handgun.HasTiltingBarrel = false;
        }
    }

    private void Start()
    {
        if (Handgun == null || Slide == null)
        {
            Debug.LogError("[MarsPistolController] Critical Handgun or Slide reference missing. Disabling controller.");
            enabled = false;
            return;
        }

        // Set again here, after every Awake call has run.
        Handgun.HasTiltingBarrel = false;

        // Record rear and forward Z coordinates of the slide to track rearward kinematics
        if (Slide.Point_Slide_Forward != null)
        {
            _slideZ_forward = Slide.Point_Slide_Forward.localPosition.z;
        }
        else
        {
            _slideZ_forward = Slide.transform.localPosition.z;
        }

        if (Slide.Point_Slide_Rear != null)
        {
            _slideZ_rear = Slide.Point_Slide_Rear.localPosition.z;
        }
        else
        {
            // Fallback assumes the slide travels toward lower Z. Example: forward at 0.0 gives a
            // rear of -0.08.
            _slideZ_rear = _slideZ_forward - 0.08f;
        }

        // The proxy is looked up first. Reset then restores nothing, because no round has been
        // held yet.
        LocateProxyRound();
        ResetMechanisms();
    }

    private void Update()
    {
        if (TriggerRecoilTest)
        {
            // The inspector checkbox acts as a one-shot trigger and clears itself at once.
            TriggerRecoilTest = false;
            SimulateRecoilCycle();
        }

        // The checkbox is consumed even when these references are missing. With Barrel or Elevator
        // unassigned, the state machine never runs.
        if (Slide == null || Barrel == null || Elevator == null)
        {
            return;
        }

        // Simulate native recoil parameters under editor preview testing
        if (_isSimulatingRecoil)
        {
            UpdateEditorSimulationSlide();
        }

        // Retrieve current slide percent progress
        float currentSlideZ = Slide.transform.localPosition.z;
        // Example: forward at 0, rear at -0.08 and slide at -0.02 give s = 0.25. The clamp keeps
        // an overshooting slide inside 0 to 1.
        float s = Mathf.Clamp01(Mathf.InverseLerp(_slideZ_forward, _slideZ_rear, currentSlideZ));

        switch (_currentState)
        {
            case MarsState.LockedForward:
                // Barrel is locked in forward battery, bolt is locked
                Barrel.localPosition = BarrelLocalPos_Forward;
                ApplyElevatorTransform(0.0f);
                ApplyBoltTransform(0.0f);
                _currentBarrelProgress = 1.0f;
                _currentElevatorProgress = 0.0f;
                _hasExtractedThisCycle = false;

                // Detect native trigger press or fake-fire knock which drives the slide rearward
                if (Slide.GetSlideSpeed() < -0.1f || s > 0.05f || Slide.CurPos > HandgunSlide.SlidePos.Forward || _isSimulatingRecoil)
                {
                    // The chamber is emptied on the same frame recoil begins, before the slide can
                    // travel further.
                    InterceptChamberRound();
                    TransitionToState(MarsState.Recoiling);
                }
                break;

            case MarsState.Recoiling:
                // Slide is recoiling rearward, pulling the locked barrel with it
                Barrel.localPosition = Vector3.Lerp(BarrelLocalPos_Forward, BarrelLocalPos_Rear, s);
                // Example: s = 0.3 puts the barrel 30% of the way back and stores 0.7.
                _currentBarrelProgress = 1.0f - s;

                // Map bolt rotation from BoltUnlockThreshold to 100% rearward progress
                float boltUnlockP = Mathf.Clamp01(Mathf.InverseLerp(BoltUnlockThreshold, 1.0f, s));
                ApplyBoltTransform(boltUnlockP);

                // Bolt claw extraction: pull cartridge backward into the lifter cradle at passive wing proximity
                if (!_hasExtractedThisCycle && s >= ExtractionThreshold)
                {
                    if (EnableDebugLogging)
                    {
                        Debug.Log($"[MarsPistolController] Bolt claws extracting cartridge backward into lifter cradle at progress {s:F2}");
                    }
                    // Runs once, when s first reaches ExtractionThreshold (0.05 by default), with
                    // the guard flag set right after.
                    Handgun.ExtractRound();
                    _hasExtractedThisCycle = true;
                }

                // End of rear travel or slide reaches rear lock position completely
                if (Slide.CurPos >= HandgunSlide.SlidePos.LockedToRear || s >= 0.95f)
                {
                    if (EnableDebugLogging)
                    {
                        Debug.Log("[MarsPistolController] Full rear recoil reached. Locking bolt rearward and releasing barrel forward.");
                    }
                    ApplyBoltTransform(1.0f);
                    // Pushing the external lock up and engaging the release holds the slide at the
                    // rear. The next two states repeat this every frame so the slide stays caught.
                    Handgun.IsSlideLockExternalPushedUp = true;
                    Handgun.EngageSlideRelease();
                    // The barrel's return always starts from fully rear, whatever s was on this
                    // frame.
                    _currentBarrelProgress = 0.0f;
                    TransitionToState(MarsState.BarrelReturning);
                }
                else if (s < 0.02f && Slide.CurPos == HandgunSlide.SlidePos.Forward && !_isSimulatingRecoil)
                {
                    // Recoil aborted before any travel completed, restore (or eject, if a fresh round was chambered) the held round and return to battery
                    RestoreChamberRound();
                    TransitionToState(MarsState.LockedForward);
                }
                break;

            case MarsState.BarrelReturning:
                // Slide is caught at rear, bolt is unlocked, barrel is returning forward
                Handgun.IsSlideLockExternalPushedUp = true;
                Handgun.EngageSlideRelease();
                ApplyBoltTransform(1.0f);
                // Time-based, not slide-based. At the default 12 per second, a full
                // rear-to-forward return takes about 0.083 s.
                _currentBarrelProgress = Mathf.MoveTowards(_currentBarrelProgress, 1.0f, Time.deltaTime * BarrelReturnSpeed);
                Barrel.localPosition = Vector3.Lerp(BarrelLocalPos_Rear, BarrelLocalPos_Forward, _currentBarrelProgress);

                if (_currentBarrelProgress >= 1.0f)
                {
                    Barrel.localPosition = BarrelLocalPos_Forward;
                    // Ejection waits until here, so the spent or held round leaves only after the
                    // barrel is back in battery.
                    ExecuteDelayedEjection();
                    if (EnableDebugLogging)
                    {
                        Debug.Log("[MarsPistolController] Barrel locked into forward battery. Tripping elevator lift.");
                    }
                    PlaySoundSafe(AudioElevatorUp, Elevator.position);
                    _currentElevatorProgress = 0.0f;
                    TransitionToState(MarsState.ElevatorLifting);
                }
                break;

            case MarsState.ElevatorLifting:
                Handgun.IsSlideLockExternalPushedUp = true;
                Handgun.EngageSlideRelease();
                Barrel.localPosition = BarrelLocalPos_Forward;
                ApplyBoltTransform(1.0f);
                // At the default 15 per second, the elevator rises fully in about 0.067 s.
                _currentElevatorProgress = Mathf.MoveTowards(_currentElevatorProgress, 1.0f, Time.deltaTime * ElevatorLiftSpeed);
                ApplyElevatorTransform(_currentElevatorProgress);

                if (_currentElevatorProgress >= 1.0f)
                {
                    ApplyElevatorTransform(1.0f);
                    if (EnableDebugLogging)
                    {
                        Debug.Log("[MarsPistolController] Elevator fully raised. Releasing bolt forward to chamber round.");
                    }

                    // On an empty magazine with last-round hold-open, the release stays engaged so
                    // the slide remains caught. Otherwise the release is dropped and the slide
                    // runs forward.
                    if (Slide.HasLastRoundSlideHoldOpen && Handgun.Magazine != null && !Handgun.Magazine.HasARound())
                    {
                        Handgun.IsSlideLockExternalPushedUp = false;
                        Handgun.EngageSlideRelease();
                        if (EnableDebugLogging)
                        {
                            Debug.Log("[MarsPistolController] Magazine empty. Slide catch engaged on empty.");
                        }
                    }
                    else
                    {
                        Handgun.IsSlideLockExternalPushedUp = false;
                        Handgun.DropSlideRelease();
                    }

                    // Entered in both cases. With hold-open active the slide stays back and this
                    // state simply waits with the elevator raised.
                    TransitionToState(MarsState.SlideReturning);
                }
                break;

            case MarsState.SlideReturning:
                Barrel.localPosition = BarrelLocalPos_Forward;

                // Map bolt locking from BoltUnlockThreshold rearward back to forward zero at chamber closing
                float boltLockP = Mathf.Clamp01(Mathf.InverseLerp(0.0f, BoltUnlockThreshold, s));
                ApplyBoltTransform(boltLockP);

                // Check if slide has returned fully forward into battery
                if (Slide.CurPos == HandgunSlide.SlidePos.Forward || s <= 0.05f)
                {
                    _currentElevatorProgress = Mathf.MoveTowards(_currentElevatorProgress, 0.0f, Time.deltaTime * ElevatorDropSpeed);
                    ApplyElevatorTransform(_currentElevatorProgress);

                    if (_currentElevatorProgress <= 0.0f)
                    {
                        ApplyElevatorTransform(0.0f);
                        ApplyBoltTransform(0.0f);
                        if (EnableDebugLogging)
                        {
                            Debug.Log("[MarsPistolController] Cycle complete. Bolt locked into barrel.");
                        }
                        PlaySoundSafe(AudioElevatorDown, Elevator.position);
                        // A simulated cycle ends here, so the next Update no longer drives the
                        // slide.
                        _isSimulatingRecoil = false;
                        TransitionToState(MarsState.LockedForward);
                    }
                }
                else
                {
                    ApplyElevatorTransform(1.0f);
                }
                break;
        }
    }

    private void LateUpdate()
    {
        if (Handgun == null || Slide == null)
        {
            return;
        }

        // All three waypoints are needed, otherwise the proxy round is left where the handgun
        // placed it.
        if (RoundPos_Magazine == null || RoundPos_OnLifter == null || RoundPos_Chamber == null)
        {
            return;
        }

        if (_cachedProxy == null)
        {
            LocateProxyRound();
        }

        // The proxy is moved only while it holds a round. An empty proxy stays untouched.
        if (_cachedProxy == null || !_cachedProxy.IsFull || _cachedProxy.ProxyRound == null)
        {
            return;
        }

        float currentSlideZ = Slide.transform.localPosition.z;
        float s = Mathf.Clamp01(Mathf.InverseLerp(_slideZ_forward, _slideZ_rear, currentSlideZ));

        switch (_currentState)
        {
            case MarsState.LockedForward:
                _cachedProxy.ProxyRound.position = RoundPos_Chamber.position;
                _cachedProxy.ProxyRound.rotation = RoundPos_Chamber.rotation;
                break;

            case MarsState.Recoiling:
                // Cartridge is pulled rearward from magazine and nests/aligns inside the lifter cradle
                _cachedProxy.ProxyRound.position = Vector3.Lerp(RoundPos_Magazine.position, RoundPos_OnLifter.position, s);
                _cachedProxy.ProxyRound.rotation = Quaternion.Slerp(RoundPos_Magazine.rotation, RoundPos_OnLifter.rotation, s);
                break;

            case MarsState.BarrelReturning:
            case MarsState.ElevatorLifting:
                // Cartridge is locked safely inside the lifter cradle during barrel's forward float
                _cachedProxy.ProxyRound.position = RoundPos_OnLifter.position;
                _cachedProxy.ProxyRound.rotation = RoundPos_OnLifter.rotation;
                break;

            case MarsState.SlideReturning:
                // Slide moves forward pushing round into chamber; t is 0 at rear, 1 at chamber seated
                float t = Mathf.Clamp01(1.0f - s);
                _cachedProxy.ProxyRound.position = Vector3.Lerp(RoundPos_OnLifter.position, RoundPos_Chamber.position, t);
                _cachedProxy.ProxyRound.rotation = Quaternion.Slerp(RoundPos_OnLifter.rotation, RoundPos_Chamber.rotation, t);
                break;
        }
    }

    private void InterceptChamberRound()
    {
        // With an empty chamber nothing is held, and the later restore and eject calls do nothing.
        if (Handgun != null && Handgun.Chamber != null && Handgun.Chamber.IsFull)
        {
            _interceptedChamberRound = Handgun.Chamber.GetRound();
            // The spent flag is read before SetRound(null) clears the chamber.
            _interceptedChamberWasSpent = Handgun.Chamber.IsSpent;
            Handgun.Chamber.SetRound(null, false);
            if (EnableDebugLogging)
            {
                Debug.Log("[MarsPistolController] Intercepted chamber round to suppress premature rearward ejection.");
            }
        }
    }

    private void ExecuteDelayedEjection()
    {
        if (_interceptedChamberRound != null && Handgun != null && Handgun.Chamber != null)
        {
            // The held round is put back with its spent flag so that EjectExtractedRound has a
            // chambered round to eject.
            Handgun.Chamber.SetRound(_interceptedChamberRound, false);
            Handgun.Chamber.IsSpent = _interceptedChamberWasSpent;
            Handgun.EjectExtractedRound();
            // Clearing the field makes a later restore or eject find nothing, so the round is
            // handled once.
            _interceptedChamberRound = null;
            if (EnableDebugLogging)
            {
                Debug.Log("[MarsPistolController] Barrel reached battery. Delayed ejection executed forward of bolt face.");
            }
        }
    }

    private void RestoreChamberRound()
    {
        if (_interceptedChamberRound != null && Handgun != null && Handgun.Chamber != null)
        {
            if (Handgun.Chamber.IsFull)
            {
                // The slide has chambered a fresh round meanwhile, so the held round is ejected
                // rather than put back over it.
                FVRFireArmRound chamberedRound = Handgun.Chamber.GetRound();
                ExecuteDelayedEjection();
                // ExecuteDelayedEjection wrote the held round into the chamber and ejected it, so
                // the fresh round is put back afterward. Without this step the chamber would be
                // left empty.
                Handgun.Chamber.SetRound(chamberedRound, false);
                return;
            }
            // Normal abort path: the original round and its spent flag go back exactly as they
            // were taken.
            Handgun.Chamber.SetRound(_interceptedChamberRound, false);
            Handgun.Chamber.IsSpent = _interceptedChamberWasSpent;
            _interceptedChamberRound = null;
            if (EnableDebugLogging)
            {
                Debug.Log("[MarsPistolController] Restored un-ejected round back into chamber.");
            }
        }
    }

    private void UpdateEditorSimulationSlide()
    {
        if (_currentState == MarsState.Recoiling)
        {
            // Simulate native slide rear kinematic recoil drive
            float z = Mathf.MoveTowards(Slide.transform.localPosition.z, _slideZ_rear, Time.deltaTime * SimulationSlideSpeed);
            Vector3 p = Slide.transform.localPosition;
            p.z = z;
            Slide.transform.localPosition = p;
        }
        else if (_currentState == MarsState.SlideReturning)
        {
            // Simulate native slide forward return drive, respecting empty hold-open rear latch
            if (Slide.HasLastRoundSlideHoldOpen && Handgun.Magazine != null && !Handgun.Magazine.HasARound())
            {
                // Slide stays held at the rear until the magazine is refilled
            }
            else
            {
                // Same drive toward the forward point, so LockedForward is reached through the
                // usual s <= 0.05 check.
                float z = Mathf.MoveTowards(Slide.transform.localPosition.z, _slideZ_forward, Time.deltaTime * SimulationSlideSpeed);
                Vector3 p = Slide.transform.localPosition;
                p.z = z;
                Slide.transform.localPosition = p;
            }
        }
    }

    private void ApplyElevatorTransform(float progress)
    {
        if (Elevator == null)
        {
            return;
        }

        // The same Down and Up vectors are read as Euler angles in Rotation mode and as local
        // positions in Translation mode.
        if (ElevatorMotion == ElevatorMotionType.Rotation)
        {
            Elevator.localRotation = Quaternion.Slerp(
                Quaternion.Euler(ElevatorLocal_Down),
                Quaternion.Euler(ElevatorLocal_Up),
                progress
            );
        }
        else
        {
            Elevator.localPosition = Vector3.Lerp(
                ElevatorLocal_Down,
                ElevatorLocal_Up,
                progress
            );
        }
    }

    private void ApplyBoltTransform(float unlockProgress)
    {
        // Without a Bolt, or with UsesRotatingBolt off, the bolt is never moved by this
        // controller.
        if (Bolt == null || !UsesRotatingBolt)
        {
            return;
        }

        Bolt.localRotation = Quaternion.Slerp(
            Quaternion.Euler(BoltLocalRot_Locked),
            Quaternion.Euler(BoltLocalRot_Unlocked),
            unlockProgress
        );
    }

    private void PlaySoundSafe(AudioEvent audioEvent, Vector3 position)
    {
        if (audioEvent == null)
        {
            return;
        }

        // Any exception from playback is swallowed, so the state transition that follows the sound
        // still happens on the same frame.
        try
        {
            SM.PlayGenericSound(audioEvent, position);
        }
        catch
        {
            // Audio playback failures are ignored
        }
    }

    private void LocateProxyRound()
    {
        if (_cachedProxy != null)
        {
            return;
        }

        if (Handgun != null)
        {
            // Transform.Find with a plain name searches only the Handgun's direct children.
            Transform proxyTransform = Handgun.transform.Find("m_proxyRound");
            if (proxyTransform != null)
            {
                _cachedProxy = proxyTransform.GetComponent<FVRFirearmMovingProxyRound>();
            }
        }
    }

    private void TransitionToState(MarsState newState)
    {
        if (EnableDebugLogging)
        {
            // Logs old and new state before assigning. ResetMechanisms changes state without
            // logging.
            Debug.Log($"[MarsPistolController] State transition: {_currentState} -> {newState}");
        }
        _currentState = newState;
    }

    [ContextMenu("Simulate Recoil Cycle")]
    public void SimulateRecoilCycle()
    {
        // The flag alone makes the next Update leave LockedForward, even if KnockToRear does not
        // move the slide.
        _isSimulatingRecoil = true;
        if (Slide != null)
        {
            Slide.KnockToRear();
        }
    }

    public void ResetMechanisms()
    {
        // A round held mid-cycle goes back into the chamber, or is ejected if the chamber holds a fresh
        // round, before the state is reset.
        RestoreChamberRound();

        if (Barrel != null)
        {
            // The barrel snaps to battery only when assigned, while the elevator and bolt helpers
            // do their own null checks.
            Barrel.localPosition = BarrelLocalPos_Forward;
        }
        
        ApplyElevatorTransform(0.0f);
        ApplyBoltTransform(0.0f);

        _currentState = MarsState.LockedForward;
        _currentBarrelProgress = 1.0f;
        _currentElevatorProgress = 0.0f;
        _hasExtractedThisCycle = false;
        // Clears the simulation flag, so a reset during a preview stops the slide drive.
        _isSimulatingRecoil = false;
    }

    private void OnDisable()
    {
        // The held round is returned before the slide is freed. ResetMechanisms below then finds
        // the field already cleared.
        RestoreChamberRound();
        if (Handgun != null)
        {
            // The external lock is cleared, and the release is dropped if the catch is engaged, so
            // a disabled controller does not leave the slide held back.
            Handgun.IsSlideLockExternalPushedUp = false;
            if (Handgun.IsSlideCatchEngaged())
            {
                Handgun.DropSlideRelease();
            }
        }
        ResetMechanisms();
    }
}
