// The start: does the host's part for the three scripts in src/. It creates the objects, sets their
// fields as the inspector would, sends the engine's messages frame by frame and taps the switch, then
// prints what happens. Sounds and the scripts' debug logs come through the stand-in in stubs/.
using System;
using System.Reflection;
using FistVR;
using UnityEngine;

// One hand object serves every section. It is passed to the switch taps and set as the holder of
// each bayonet.
FVRViveHand hand = new GameObject("Hand").AddComponent<FVRViveHand>();

// ---- The safety switch
Console.WriteLine("== Safety switch ==");
// The rifle's selector has three modes: index 0 Safe at 0 degrees, 1 Single at 90 and 2 FullAuto
// at 180. ShowSwitch indexes this array with FireSelectorModeIndex, so the index must stay from 0
// to 2.
GameObject rifle = new GameObject("Rifle");
ClosedBoltWeapon weapon = rifle.AddComponent<ClosedBoltWeapon>();
weapon.FireSelector_Modes = new[]
{
    new ClosedBoltWeapon.FireSelectorMode { ModeType = ClosedBoltWeapon.FireSelectorModeType.Safe, SelectorPosition = 0f },
    new ClosedBoltWeapon.FireSelectorMode { ModeType = ClosedBoltWeapon.FireSelectorModeType.Single, SelectorPosition = 90f },
    new ClosedBoltWeapon.FireSelectorMode { ModeType = ClosedBoltWeapon.FireSelectorModeType.FullAuto, SelectorPosition = 180f },
};
// The bolt sits at local z 0 and its safety-lock point at -0.05. IsBoltForwardOfSafetyLock
// compares these z values, so 0 >= -0.05 makes the bolt count as forward of the lock throughout.
weapon.Bolt = Make("Bolt", rifle).AddComponent<ClosedBolt>();
weapon.Bolt.Point_Bolt_SafetyLock = Make("Bolt_SafetyLock", rifle, new Vector3(0f, 0f, -0.05f)).transform;
GameObject switchObject = Make("SafetySwitch", rifle);
ClosedBoltSyncSafety safety = switchObject.AddComponent<ClosedBoltSyncSafety>();
safety.SelectorSwitch = Make("Lever", switchObject).transform;
safety.EnableDebugLogging = true;

// SendMessage calls the method named Awake, private or not, on each component of this object only,
// not on its Lever child. It runs once before any tap, as the engine would.
switchObject.SendMessage("Awake");
ShowSwitch("Awake");
// Four taps, one more than there are modes, so the output also shows what a tap does after the
// last mode.
for (int tap = 1; tap <= 4; tap++)
{
    safety.SimpleInteraction(hand);
    ShowSwitch("Tap " + tap);
}
// Writing the index directly acts like the weapon's own selector. The single Update that follows
// is what lets the switch script see the change.
weapon.FireSelectorModeIndex = 2;
switchObject.SendMessage("Update");
ShowSwitch("Weapon's own selector to 2, then Update");

// A local function in top-level statements can be called before its declaration. It reads weapon
// and safety when called, not when declared.
void ShowSwitch(string step)
{
    Console.WriteLine($"{step}: mode {weapon.FireSelectorModeIndex} ({weapon.FireSelector_Modes[weapon.FireSelectorModeIndex].ModeType}), switch rotation {safety.SelectorSwitch.localRotation.eulerAngles}");
}

// ---- The tilting-barrel pistol
Console.WriteLine();
Console.WriteLine("== Pistol ==");
GameObject gun = new GameObject("Pistol");
Handgun handgun = gun.AddComponent<Handgun>();
handgun.Chamber = gun.AddComponent<FVRFireArmChamber>();
handgun.Chamber.SetRound(new FVRFireArmRound(), false);
handgun.Magazine = Make("Magazine", gun).AddComponent<FVRFireArmMagazine>();
// The chamber already holds a live round and the magazine holds two.
handgun.Magazine.m_numRounds = 2;
GameObject slideObject = Make("Slide", gun);
HandgunSlide slide = slideObject.AddComponent<HandgunSlide>();
slide.Point_Slide_Forward = Make("Point_Slide_Forward", gun).transform;
slide.Point_Slide_Rear = Make("Point_Slide_Rear", gun, new Vector3(0f, 0f, -0.08f)).transform;

MarsPistolController mars = gun.AddComponent<MarsPistolController>();
mars.Barrel = Make("Barrel", gun).transform;
mars.BarrelLocalPos_Rear = new Vector3(0f, 0f, -0.06f);
mars.Elevator = Make("Elevator", gun, new Vector3(0f, -0.02f, 0f)).transform;
// -30 degrees about x prints as 330, because eulerAngles reports 0 to 360.
mars.ElevatorLocal_Up = new Vector3(-30f, 0f, 0f);
mars.Bolt = Make("Bolt", slideObject).transform;
mars.RoundPos_Magazine = Make("RoundPos_Magazine", gun, new Vector3(0f, -0.04f, 0f)).transform;
// This point is a child of the Elevator, so it moves with the elevator's rotation.
mars.RoundPos_OnLifter = Make("RoundPos_OnLifter", mars.Elevator.gameObject, new Vector3(0f, 0f, -0.05f)).transform;
mars.RoundPos_Chamber = Make("RoundPos_Chamber", gun, new Vector3(0f, 0f, 0.01f)).transform;
mars.AudioElevatorUp = new AudioEvent();
mars.AudioElevatorDown = new AudioEvent();
mars.EnableDebugLogging = true;

// The gun's Awake must come first: Handgun.Awake creates m_proxyRound, which the slide's Awake
// relies on through GetComponentInParent and which Find at 75 needs. Start is sent only after both
// Awakes.
gun.SendMessage("Awake");
slideObject.SendMessage("Awake");
gun.SendMessage("Start");
FVRFirearmMovingProxyRound proxy = gun.transform.Find("m_proxyRound").GetComponent<FVRFirearmMovingProxyRound>();
// Reflection reaches the private state for printing. If the field is renamed, GetField returns
// null and ShowPistol throws.
FieldInfo stateField = typeof(MarsPistolController).GetField("_currentState", BindingFlags.Instance | BindingFlags.NonPublic);
object lastState = null;
// The slide's speed is its z change divided by this, so a 0.02 step reads as -1.2 per second
// toward the rear.
Time.deltaTime = 1f / 60f;
ShowPistol("Start");

Console.WriteLine("-- A shot: the game fires the chambered round and drives the slide rear, then forward once the catch drops");
// Marking the round spent stands for the shot; the chamber stays full.
handgun.Chamber.IsSpent = true;
bool reachedRear = false;
// The slide moves 0.02 a frame, reaching -0.08 on frame 3. From the next frame it returns, but
// only while the catch is not engaged, so an engaged catch leaves it at the rear. The remaining
// frames let the cycle settle.
for (int frame = 0; frame < 40; frame++)
{
    Vector3 p = slideObject.transform.localPosition;
    if (!reachedRear)
    {
        p.z = Mathf.MoveTowards(p.z, -0.08f, 0.02f);
        reachedRear = p.z <= -0.08f;
    }
    else if (!handgun.IsSlideCatchEngaged())
    {
        p.z = Mathf.MoveTowards(p.z, 0f, 0.02f);
    }
    // The new z is written before Frame, so both the controller and the slide's speed calculation
    // see it in the same frame.
    slideObject.transform.localPosition = p;
    Frame();
}

Console.WriteLine("-- Recoil preview from the inspector: TriggerRecoilTest = true");
// The host does not move the slide in this loop, so any slide motion that prints comes from the
// controller acting on the flag.
mars.TriggerRecoilTest = true;
for (int frame = 0; frame < 40; frame++)
{
    Frame();
}
Console.WriteLine($"TriggerRecoilTest {mars.TriggerRecoilTest}, slide z {slideObject.transform.localPosition.z:F3}, slide catch engaged {handgun.IsSlideCatchEngaged()}");

Console.WriteLine("-- ResetMechanisms(), then disabling the controller");
mars.ResetMechanisms();
ShowPistol("Reset");
// The stub's enabled setter calls OnDisable when going from on to off.
mars.enabled = false;
Console.WriteLine($"Disabled: slide catch engaged {handgun.IsSlideCatchEngaged()}");

// The order within a frame is gun Update, then slide Update (speed, and chambering the proxy's
// round at Forward), then gun LateUpdate.
void Frame()
{
    gun.SendMessage("Update");
    slideObject.SendMessage("Update");
    gun.SendMessage("LateUpdate");
    ShowPistol(null);
}

void ShowPistol(string step)
{
    object state = stateField.GetValue(mars);
    // Boxed enum values compare by value with Equals, so an unnamed frame prints only when the
    // state changed. A named step always prints and resets lastState.
    if (step == null && state.Equals(lastState)) return;
    lastState = state;
    Console.WriteLine($"[{step ?? state.ToString()}] slide z {slideObject.transform.localPosition.z:F3}, barrel {mars.Barrel.localPosition}, elevator {mars.Elevator.localRotation.eulerAngles}, bolt {mars.Bolt.localRotation.eulerAngles}, "
        + $"proxy {(proxy.IsFull ? "full" : "empty")} at {proxy.ProxyRound.position}, chamber {(handgun.Chamber.IsFull ? (handgun.Chamber.IsSpent ? "spent" : "live") : "empty")}, magazine {handgun.Magazine.m_numRounds}");
}

// ---- The bayonet sheath
Console.WriteLine();
Console.WriteLine("== Sheath ==");
GameObject sheathObject = new GameObject("Sheath");
Collider sheathCollider = sheathObject.AddComponent<Collider>();
LinearSheath sheath = sheathObject.AddComponent<LinearSheath>();
sheath.DebugMode = true;
GameObject mouth = Make("Mouth", sheathObject);
mouth.AddComponent<Collider>();
mouth.AddComponent<SheathTrigger>().Sheath = sheath;
foreach ((string name, float yaw) in new[] { ("Bayonet A (turned 90 degrees)", 90f), ("Bayonet B (turned 10 degrees)", 10f) })
{
    GameObject bayonetObject = new GameObject(name);
    bayonetObject.transform.localRotation = Quaternion.Euler(new Vector3(0f, yaw, 0f));
    LinearBayonet bayonet = bayonetObject.AddComponent<LinearBayonet>();
    bayonet.m_hand = hand;
    // The tip sits at local (0, 0, 0.2). A yaw of 90 puts it at world (0.2, 0, 0), while a yaw of
    // 10 keeps it mostly along z.
    Collider tip = Make("Cube Tip", bayonetObject, new Vector3(0f, 0f, 0.2f)).AddComponent<Collider>();
    // Call passes the tip as the single argument, because OnTriggerEnter takes one parameter. It
    // reaches every component on the mouth object, including its SheathTrigger.
    mouth.SendMessage("OnTriggerEnter", tip);
    // IgnoreCollision records both orders of a pair, so checking (sheath, tip) finds the pair
    // whichever order the sheath used.
    Console.WriteLine($"{name}: Sheath.Bayonet {(sheath.Bayonet == null ? "none" : sheath.Bayonet.gameObject.name)}, bayonet {bayonet.CurrentState}, sheath {sheath.CurrentState}, "
        + $"held {bayonet.m_hand != null}, collisions ignored {Physics.GetIgnoreCollision(sheathCollider, tip)}");
}

// The parent is set while the new object is at the origin, so keeping its world position leaves it
// at the parent's origin. Then localPosition places it in the parent's coordinates.
static GameObject Make(string name, GameObject parent, Vector3 localPosition = default)
{
    GameObject made = new GameObject(name);
    made.transform.parent = parent.transform;
    made.transform.localPosition = localPosition;
    return made;
}
