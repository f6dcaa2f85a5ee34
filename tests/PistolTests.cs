/*
 * Checks MarsPistolController against the handgun, slide, chamber and magazine classes from
 * stubs/FistVR.cs. xUnit makes a new instance for each test, so the constructor builds a fresh
 * pistol every time. Start() sends Awake and Start in the order the example uses. Frame() then
 * moves the slide and sends Update, the slide's Update and LateUpdate. Each test reads the
 * controller's private _currentState by reflection and checks transforms, chamber, magazine and
 * slide catch, or searches the console text that Scene.Capture returns for logged transitions and
 * sounds.
 */
using System.Reflection;
using FistVR;
using UnityEngine;
using Xunit;

public class PistolTests
{
    /// <summary>
    /// The private state is read by name, and its ToString() is compared with enum member names
    /// such as "Recoiling", so renaming the field or its members breaks every test.
    /// </summary>
    static readonly FieldInfo StateField = typeof(MarsPistolController).GetField("_currentState", BindingFlags.Instance | BindingFlags.NonPublic);

    readonly GameObject gun = new GameObject("Pistol");
    readonly GameObject slideObject;
    readonly Handgun handgun;
    readonly MarsPistolController mars;
    readonly Transform magazinePoint, lifterPoint, chamberPoint;

    /// <summary>A pistol as example/ builds it: slide travel 0 to -0.08, barrel 0 to -0.06.</summary>
    public PistolTests()
    {
        // Time.deltaTime is a static field shared by all tests, so each constructor sets it again
        // and the slide speed stays at 60 times each frame's z step.
        Time.deltaTime = 1f / 60f;
        handgun = gun.AddComponent<Handgun>();
        handgun.Chamber = gun.AddComponent<FVRFireArmChamber>();
        handgun.Chamber.SetRound(new FVRFireArmRound(), false);
        // The chamber starts full with a spent case, as right after a shot, so tests can see
        // whether that case is ejected or put back.
        handgun.Chamber.IsSpent = true;
        handgun.Magazine = gun.AddComponent<FVRFireArmMagazine>();
        handgun.Magazine.m_numRounds = 2;
        slideObject = Scene.Make("Slide", gun);
        HandgunSlide slide = slideObject.AddComponent<HandgunSlide>();
        slide.Point_Slide_Forward = Scene.Make("Forward", gun).transform;
        slide.Point_Slide_Rear = Scene.Make("Rear", gun, new Vector3(0f, 0f, -0.08f)).transform;
        mars = gun.AddComponent<MarsPistolController>();
        mars.Barrel = Scene.Make("Barrel", gun).transform;
        mars.BarrelLocalPos_Rear = new Vector3(0f, 0f, -0.06f);
        mars.Elevator = Scene.Make("Elevator", gun).transform;
        mars.ElevatorLocal_Up = new Vector3(-30f, 0f, 0f);
        mars.Bolt = Scene.Make("Bolt", slideObject).transform;
        magazinePoint = mars.RoundPos_Magazine = Scene.Make("Magazine", gun, new Vector3(0f, -0.04f, 0f)).transform;
        lifterPoint = mars.RoundPos_OnLifter = Scene.Make("Lifter", mars.Elevator.gameObject, new Vector3(0f, 0f, -0.05f)).transform;
        chamberPoint = mars.RoundPos_Chamber = Scene.Make("Chamber", gun, new Vector3(0f, 0f, 0.01f)).transform;
        mars.AudioElevatorUp = new AudioEvent();
        mars.AudioElevatorDown = new AudioEvent();
        mars.EnableDebugLogging = true;
    }

    /// <summary>
    /// The constructor does not call this, so a test can change parts first, as the first test does
    /// by clearing the rear point. The gun's Awake must run before the slide's, because the slide
    /// looks up Handgun.Proxy, which the gun's Awake creates.
    /// </summary>
    void Start()
    {
        gun.SendMessage("Awake");
        slideObject.SendMessage("Awake");
        gun.SendMessage("Start");
    }

    string State => StateField.GetValue(mars).ToString();

    Vector3 Proxy => gun.transform.Find("m_proxyRound").GetComponent<FVRFirearmMovingProxyRound>().ProxyRound.position;

    /// <summary>
    /// With a value, the slide is placed before any update sees it. Without one, it stays where it
    /// was left, which lets the controller or the slide's own logic move it.
    /// </summary>
    void Frame(float? slideZ = null)
    {
        if (slideZ.HasValue) slideObject.transform.localPosition = new Vector3(0f, 0f, slideZ.Value);
        gun.SendMessage("Update");
        slideObject.SendMessage("Update");
        gun.SendMessage("LateUpdate");
    }

    /// <summary>Drives the slide as the game does on a shot; returns the console output.</summary>
    string Shot() => Scene.Capture(() =>
    {
        for (int frame = 0; frame < 40; frame++)
        {
            float z = slideObject.transform.localPosition.z;
            bool rearward = frame == 0 || State == "Recoiling";
            Frame(rearward ? Mathf.MoveTowards(z, -0.08f, 0.02f) : handgun.IsSlideCatchEngaged() ? z : Mathf.MoveTowards(z, 0f, 0.02f));
        }
    });

    /// <summary>
    /// Vector3.ToString() prints three decimals, so this treats vectors that differ by less than
    /// about 0.0005 as equal, absorbing float noise from rotations.
    /// </summary>
    static void Same(Vector3 expected, Vector3 actual) => Assert.Equal(expected.ToString(), actual.ToString());

    [Fact]
    public void Start_FindsPartsAndTakesTravelFromForwardWithoutRearPoint()
    {
        HandgunSlide slide = slideObject.GetComponent<HandgunSlide>();
        Transform rear = slide.Point_Slide_Rear;
        slide.Point_Slide_Rear = null;
        Start();
        Assert.Same(handgun, mars.Handgun);
        Assert.Same(slide, mars.Slide);
        Assert.False(handgun.HasTiltingBarrel);
        // The stand-in slide needs a rear point to tell where it is; one twice as far back shows
        // that the controller kept forward - 0.08.
        slide.Point_Slide_Rear = rear;
        // With the rear point at -0.16, a slide at -0.04 reads as a quarter of the way back (Mid)
        // to the slide itself.
        rear.localPosition = new Vector3(0f, 0f, -0.16f);
        Frame(-0.04f);
        Frame();
        Assert.Equal("Recoiling", State);
        // -0.04 is half of a 0.08 travel, and half of the barrel's -0.06 rear position is -0.03. A
        // travel taken from the moved rear point (0.16) would give -0.015 instead.
        Same(new Vector3(0f, 0f, -0.03f), mars.Barrel.localPosition);
    }

    [Fact]
    public void Start_WithoutHandgunOrSlide_LogsErrorAndDisables()
    {
        MarsPistolController loose = new GameObject("Loose").AddComponent<MarsPistolController>();
        string output = Scene.Capture(() =>
        {
            loose.gameObject.SendMessage("Awake");
            loose.gameObject.SendMessage("Start");
        });
        // The "Error: " prefix comes from Debug.LogError writing to the console, which shows the
        // controller reported the problem through LogError.
        Assert.StartsWith("Error: [MarsPistolController] Critical Handgun or Slide reference missing", output);
        Assert.False(loose.enabled);
    }

    [Fact]
    public void Shot_RunsTheWholeCycleAndEjectsOnlyAtBattery()
    {
        Start();
        string output = Shot();
        int Find(string text) => output.IndexOf(text);
        Assert.True(Find("LockedForward -> Recoiling") < Find("Recoiling -> BarrelReturning"));
        Assert.True(Find("Recoiling -> BarrelReturning") < Find("Ejected spent case"));
        Assert.True(Find("Ejected spent case") < Find("BarrelReturning -> ElevatorLifting"));
        Assert.True(Find("BarrelReturning -> ElevatorLifting") < Find("ElevatorLifting -> SlideReturning"));
        Assert.True(Find("ElevatorLifting -> SlideReturning") < Find("SlideReturning -> LockedForward"));
        // Splitting on the text PlayGenericSound writes gives one more piece than there are
        // matches, so this asserts exactly two generic sounds in one cycle.
        Assert.Equal(2, output.Split("[Sound] at").Length - 1);
        // Of the two rounds, one leaves the magazine for the proxy and is then chambered.
        Assert.Equal(1, handgun.Magazine.m_numRounds);
        Assert.False(handgun.IsSlideCatchEngaged());
        Assert.Equal(0f, slideObject.transform.localPosition.z);
        Same(Vector3.zero, mars.Bolt.localRotation.eulerAngles);
        Same(Vector3.zero, mars.Elevator.localRotation.eulerAngles);
    }

    [Fact]
    public void Extraction_HappensOnceACycleFromTheThreshold()
    {
        Start();
        string output = Scene.Capture(() =>
        {
            // -0.0024 is 3% of the 0.08 travel, too early to extract; -0.004 is 5%. The later move
            // to -0.04 checks that extraction does not repeat.
            Frame(-0.0024f);
            Assert.Equal(2, handgun.Magazine.m_numRounds);
            Frame(-0.004f);
            Frame(-0.04f);
        });
        Assert.Equal(1, handgun.Magazine.m_numRounds);
        // Two pieces after splitting means the extraction message appears exactly once.
        Assert.Equal(2, output.Split("Bolt claws extracting").Length);
    }

    [Fact]
    public void RecoilBackWithoutTravel_RestoresTheHeldRoundUnlessARoundWasChambered()
    {
        Start();
        // A short pull back empties the chamber while recoiling. Returning to 0 before extraction
        // is expected to put the same spent case back.
        Frame(-0.0024f);
        Assert.Equal("Recoiling", State);
        Assert.False(handgun.Chamber.IsFull);
        Frame(0f);
        Assert.Equal("LockedForward", State);
        Assert.True(handgun.Chamber.IsFull && handgun.Chamber.IsSpent);

        // Pulled past extraction and let go: the slide chambers the fresh round first, so the held
        // case is ejected rather than put back over it.
        Frame(-0.04f);
        Frame();
        slideObject.transform.localPosition = Vector3.zero;
        // Only the slide's Update runs here, and it feeds the proxy's round into the empty chamber
        // at Forward. The following Frame then finds a fresh round already chambered.
        slideObject.SendMessage("Update");
        string output = Scene.Capture(() => Frame());
        Assert.Equal("LockedForward", State);
        Assert.Contains("Ejected spent case", output);
        Assert.True(handgun.Chamber.IsFull && !handgun.Chamber.IsSpent);
    }

    [Fact]
    public void Proxy_FollowsTheCycleOnlyWhileItHoldsARound()
    {
        Start();
        Frame(-0.0024f);
        // Nothing has been extracted yet, so the proxy round still sits at its parent's origin,
        // which is the gun's origin.
        Same(Vector3.zero, Proxy);
        Frame(-0.04f);
        // The slide at -0.04 is half its travel, so the test expects the round halfway from the
        // magazine point to the lifter point.
        Same(Vector3.Lerp(magazinePoint.position, lifterPoint.position, 0.5f), Proxy);
        Frame(-0.08f);
        Same(lifterPoint.position, Proxy);
        // Ten frames held at full rear let the cycle reach SlideReturning. The lifter point is
        // read after that, so any tilt of the elevator is included.
        for (int frame = 0; frame < 10; frame++) Frame();
        Assert.Equal("SlideReturning", State);
        Frame(-0.04f);
        Same(Vector3.Lerp(lifterPoint.position, chamberPoint.position, 0.5f), Proxy);
    }

    [Fact]
    public void Preview_DrivesTheSlideThroughOneCycle()
    {
        Start();
        // No slide position is given in this loop, so any slide movement comes from the controller
        // acting on the flag.
        mars.TriggerRecoilTest = true;
        string output = Scene.Capture(() => { for (int frame = 0; frame < 40; frame++) Frame(); });
        Assert.False(mars.TriggerRecoilTest);
        Assert.Contains("SlideReturning -> LockedForward", output);
        Assert.Equal(0f, slideObject.transform.localPosition.z);
        Assert.Equal(1, handgun.Magazine.m_numRounds);
    }

    [Fact]
    public void EmptyMagazineWithHoldOpen_KeepsTheSlideCaught()
    {
        // With one round, the cycle takes the last one. HasLastRoundSlideHoldOpen defaults to
        // true, so the test expects the slide held at -0.08 with the catch engaged.
        handgun.Magazine.m_numRounds = 1;
        Start();
        mars.TriggerRecoilTest = true;
        for (int frame = 0; frame < 40; frame++) Frame();
        Assert.Equal("SlideReturning", State);
        Assert.True(handgun.IsSlideCatchEngaged());
        Assert.Equal(-0.08f, slideObject.transform.localPosition.z);
    }

    [Fact]
    public void ResetAndDisable_PutTheRoundBackAndEverythingAtRest()
    {
        Start();
        // At -0.04 the round has been extracted, so the reset is expected to restore the held
        // spent case and zero the barrel and bolt.
        Frame(-0.04f);
        mars.ResetMechanisms();
        Assert.Equal("LockedForward", State);
        Assert.True(handgun.Chamber.IsFull && handgun.Chamber.IsSpent);
        Same(Vector3.zero, mars.Barrel.localPosition);
        Same(Vector3.zero, mars.Bolt.localRotation.eulerAngles);

        Frame(-0.04f);
        Frame(-0.08f);
        Assert.True(handgun.IsSlideCatchEngaged());
        // The enabled setter calls OnDisable when turning off, which is expected to drop the catch
        // and return everything to rest.
        mars.enabled = false;
        Assert.False(handgun.IsSlideCatchEngaged());
        Assert.True(handgun.Chamber.IsFull);
        Assert.Equal("LockedForward", State);
        Same(Vector3.zero, mars.Barrel.localPosition);
    }
}
