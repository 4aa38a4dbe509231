// The game's and the loader's part around the mod: a level with the player's rig, a clock that
// runs frames and physics steps, and the events the game and BoneLib raise. Physics is a plain
// rigid fall onto a floor at height 0; nothing is rendered.
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.XR;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace ImpactBlackout.Host;

/// <summary>
/// Plays the loader and the game around the mod. The constructor resets the engine's shared state,
/// Load starts the mod, and LoadLevel builds a rig. Several helpers (LoadLevel, UnloadLevel, Fall,
/// Blast, HoldBreath) end by calling Run, so the mod sees each change through its own OnFixedUpdate
/// and OnUpdate calls.
/// </summary>
public sealed class Game
{
    /// <summary>
    /// One frame lasts about 0.0139 s. Fixed steps use Time.fixedDeltaTime, which is read here but
    /// never set.
    /// </summary>
    private const float FrameSeconds = 1f / 72f, Gravity = 9.81f;
    /// <summary>
    /// Every rig body, in creation order, with its collider and collision collector. Simulate moves
    /// these bodies. The list is emptied by SpawnRig and UnloadLevel.
    /// </summary>
    private readonly List<(Rigidbody Body, Collider Collider, CollisionCollector Collector)> _bodies = new();
    /// <summary>
    /// Keyed by the lower-case part names that Attack accepts, such as "head" or "leftleg".
    /// </summary>
    private readonly Dictionary<string, PlayerDamageReceiver> _receivers = new();
    /// <summary>
    /// Frame time not yet spent on fixed steps. It carries over between frames and levels.
    /// </summary>
    private double _fixedOwed;
    /// <summary>
    /// Counter for scene handles. Because it is pre-incremented, the first scene gets handle 1 and
    /// every load or unload gets a new one.
    /// </summary>
    private int _scene;
    /// <summary>
    /// Chooses between falling and ground friction in Simulate. Fall sets it, and a landing clears
    /// it. It starts false, so a freshly spawned rig is damped rather than falling.
    /// </summary>
    private bool _airborne;
    public MelonMod Mod { get; private set; }
    public RigManager Rig { get; private set; }
    public Camera Eye { get; private set; }
    public Collider Floor { get; private set; }
    public readonly List<string> Log = new();

    /// <summary>A fresh engine: no objects, the clock at 10 s, focus on, preferences in this file.</summary>
    public Game(string preferencesFile)
    {
        // Engine-wide registries and clocks are static, so they are reset here; without this, a
        // second Game in the same process would start with the previous one's objects, colliders,
        // clips and impulses.
        UnityEngine.Object.DestroyAll();
        Camera.Registered.Clear(); Physics.Colliders.Clear(); AudioSource.Log.Clear();
        InputDevices.Clear(); InputDevices.Impulses.Clear();
        Time.realtimeSinceStartupAsDouble = Time.fixedTimeAsDouble = 10d; Time.timeScale = 1f;
        Application.isFocused = true; AudioListener.pause = false;
        MelonPreferences.FilePath = preferencesFile; MelonPreferences.Clear();
        // Each mod log line is both kept in Log and echoed to the console.
        MelonLogger.Sink = line => { Log.Add(line); Console.WriteLine(line); };
        // Creates the BoneMenu root that Menu and Program's PrintMenu search.
        Page.CreateRoot();
        var floor = new GameObject("Floor");
        // Simulate never reads the floor's shape, because the floor height is fixed in that
        // method. The collider only appears as the other side of each landing contact.
        Floor = floor.AddComponent<BoxCollider>(); Floor.Radius = 50f;
        Physics.Colliders.Add(Floor);
    }

    /// <summary>The loader's part: find the MelonInfo type in the mod assembly, create it, initialize it.</summary>
    public MelonMod Load(Assembly assembly)
    {
        // The cast throws InvalidCastException if the loaded melon is not a MelonMod.
        Mod = (MelonMod)MelonBase.Load(assembly);
        Console.WriteLine($"[loader] {Mod.Info.Name} {Mod.Info.Version} by {Mod.Info.Author} ({Mod.GetType().FullName})");
        // Runs before any level exists, so the mod initializes while Rig is still null.
        Mod.OnInitializeMelon();
        return Mod;
    }
    /// <summary>
    /// Expects ImpactBlackout.dll next to the host's own binaries.
    /// </summary>
    public MelonMod Load() => Load(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "ImpactBlackout.dll")));

    /// <summary>Level loading, a new scene with a new rig, level loaded; then frames until the mod binds.</summary>
    public void LoadLevel(string title = "Test Level")
    {
        // The id drops the spaces from the title, so "Test Level" gives "Host.TestLevel".
        var level = new LevelInfo(title, "Host." + title.Replace(" ", ""));
        // Loading is raised while the old rig still exists. The old rig is destroyed only after
        // handlers have seen the event.
        Hooking.RaiseLevelLoading(level);
        if (Rig != null) UnityEngine.Object.Destroy(Rig.gameObject);
        // A fresh handle makes each load a different scene, even when titles repeat.
        SceneManager.Active = new Scene { handle = ++_scene, isLoaded = true, name = title };
        SpawnRig();
        Hooking.RaiseLevelLoaded(level);
        // One second is 72 frames, during which the mod gets its updates against the new rig.
        Run(1f);
    }

    /// <summary>
    /// Raises the unload event, switches to a "Loading" scene, and drops the rig. Afterwards
    /// Simulate returns at once and Attack throws until the next LoadLevel.
    /// </summary>
    public void UnloadLevel()
    {
        Hooking.RaiseLevelUnloaded();
        SceneManager.Active = new Scene { handle = ++_scene, isLoaded = true, name = "Loading" };
        if (Rig != null) UnityEngine.Object.Destroy(Rig.gameObject);
        Rig = null; Eye = null; _bodies.Clear(); _receivers.Clear();
        // Hands BoneLib null, the reverse of SpawnRig, which hands it the new rig.
        Player.FindObjectReferences(null);
        // 0.2 s rounds to 14 frames.
        Run(.2f);
    }

    /// <summary>
    /// Builds a minimal rig. The root holds RigManager, Health and RemapRig, and a PhysicsRig child
    /// holds the torso, hands, legs and knee/feet bodies. A controller rig holds the headset
    /// camera, and an avatar sits under the root.
    /// </summary>
    private void SpawnRig()
    {
        _bodies.Clear(); _receivers.Clear(); Camera.Registered.Clear();
        // Drops the previous rig's colliders but keeps Floor.
        Physics.Colliders.RemoveAll(c => c != Floor);
        var root = new GameObject("[RigManager (Blank)]");
        var rig = root.AddComponent<RigManager>();
        var physicsObject = new GameObject("PhysicsRig"); physicsObject.transform.SetParent(root.transform, false);
        var physics = physicsObject.AddComponent<PhysicsRig>();
        rig.physicsRig = physics;
        physics.physG = physicsObject.AddComponent<PhysGrounder>();
        var health = root.AddComponent<Health>(); health._rigManager = rig; rig.health = health;
        rig.remapHeptaRig = root.AddComponent<RemapRig>();
        var torso = physicsObject.AddComponent<PhysTorso>(); physics.torso = torso;
        // Every rig body is built here. Its position is local to PhysicsRig. Its joint is
        // connected to its own body, and its one Servo is bound to that joint. It is registered in
        // Physics.Colliders and appended to _bodies.
        Rigidbody Body(string name, float x, float y, float z, float mass, float radius)
        {
            var go = new GameObject(name); go.transform.SetParent(physicsObject.transform, false);
            go.transform.localPosition = new Vector3(x, y, z);
            var body = go.AddComponent<Rigidbody>(); body.mass = mass;
            var collider = go.AddComponent<SphereCollider>(); collider.Radius = radius;
            var collector = go.AddComponent<CollisionCollector>();
            go.AddComponent<ConfigurableJoint>().connectedBody = body;
            var servo = go.AddComponent<Servo>(); servo.joint = go.GetComponent<ConfigurableJoint>();
            Physics.Colliders.Add(collider);
            _bodies.Add((body, collider, collector));
            return body;
        }
        Servo ServoOf(Rigidbody body) => body.GetComponent<Servo>();
        // The torso stacks pelvis, chest and head at 1.0, 1.35 and 1.65 m.
        torso.rbPelvis = Body("Pelvis", 0, 1f, 0, 12, .15f);
        torso.rbChest = Body("Chest", 0, 1.35f, 0, 15, .18f);
        torso.rbHead = Body("Head", 0, 1.65f, 0, 5, .11f);
        // Each body has a single Servo, so fields naming the same body share one Servo object. The
        // chest servo serves both the chest–pelvis and neck–chest fields.
        torso._chestPelServo = ServoOf(torso.rbChest); torso._spinePelServo = ServoOf(torso.rbPelvis);
        torso._headNeckServo = ServoOf(torso.rbHead); torso._neckChestServo = ServoOf(torso.rbChest);
        // The sign of x picks the side. A side value of ±0.1 puts the hand, forearm and upper arm
        // at ±0.24, ±0.19 and ±0.13 m.
        Hand Arm(string side, float x)
        {
            var hand = Body("Hand" + side, x * 2.4f, 1.1f, .2f, 1, .06f);
            var physHand = hand.gameObject.AddComponent<PhysHand>();
            physHand.rbHand = hand; physHand.rbLower = Body("ForeArm" + side, x * 1.9f, 1.2f, .1f, 2, .05f); physHand.rbUpper = Body("UpperArm" + side, x * 1.3f, 1.35f, 0, 2.5f, .06f);
            physHand._wristServo = ServoOf(hand); physHand._elbowServo = ServoOf(physHand.rbLower); physHand._shoulderServo = ServoOf(physHand.rbUpper);
            // The Hand sits on the hand body's object, and Fire parents guns to its transform.
            var controller = hand.gameObject.AddComponent<Hand>(); controller.physHand = physHand;
            return controller;
        }
        physics.leftHand = Arm("Left", -.1f); physics.rightHand = Arm("Right", .1f);
        // Both legs add their PhysLimb to the same PhysicsRig object. Thigh, shin and foot stand
        // at 0.75, 0.4 and 0.08 m, and the feet are the lowest bodies at spawn.
        PhysLimb Leg(string side, float x)
        {
            var limb = physicsObject.AddComponent<PhysLimb>();
            limb.rbUpper = Body("Thigh" + side, x, .75f, 0, 8, .08f); limb.rbLower = Body("Shin" + side, x, .4f, 0, 4, .06f); limb.rbEnd = Body("Foot" + side, x, .08f, .05f, 1, .05f);
            limb.upperServo = ServoOf(limb.rbUpper); limb.lowerServo = ServoOf(limb.rbLower); limb.endServo = ServoOf(limb.rbEnd);
            return limb;
        }
        physics.legLf = Leg("Left", -.12f); physics.legRt = Leg("Right", .12f);
        physics.rbFeet = Body("Feet", 0, .1f, 0, 10, .1f);
        physics.rbKnee = Body("Knee", 0, .5f, 0, 10, .1f);
        physics._football = physics.rbFeet.GetComponent<SphereCollider>();
        physics.kneePelvisCol = physics.rbKnee.GetComponent<Collider>(); physics._kneeFender = physics.kneePelvisCol;
        physics.kneePelvisJoint = physics.rbKnee.GetComponent<ConfigurableJoint>(); physics._feetKneeJoint = physics.rbFeet.GetComponent<ConfigurableJoint>();
        // All three knee servo fields get the knee body's one servo.
        physics._kneePelServo = ServoOf(physics.rbKnee); physics._kneeHeadServo = ServoOf(physics.rbKnee); physics._kneeChestServo = ServoOf(physics.rbKnee);
        // Built after the last Body call, so the array holds all 17 collectors: 3 torso, 6 arm, 6
        // leg, plus feet and knee.
        physics._collisionCollectors = new Il2CppReferenceArray<CollisionCollector>(_bodies.Select(b => b.Collector).ToArray());
        // Limbs get their receiver on the upper segment only. These seven names are the whole set
        // Attack accepts.
        foreach (var (name, part, body) in new[] {
            ("head", PlayerDamageReceiver.BodyPart.HeadMouth, torso.rbHead), ("chest", PlayerDamageReceiver.BodyPart.ChestSpine, torso.rbChest),
            ("pelvis", PlayerDamageReceiver.BodyPart.Pelvis, torso.rbPelvis), ("leftarm", PlayerDamageReceiver.BodyPart.ArmUpperL, physics.leftHand.physHand.rbUpper),
            ("rightarm", PlayerDamageReceiver.BodyPart.ArmUpperR, physics.rightHand.physHand.rbUpper), ("leftleg", PlayerDamageReceiver.BodyPart.LegUpperL, physics.legLf.rbUpper),
            ("rightleg", PlayerDamageReceiver.BodyPart.LegUpperR, physics.legRt.rbUpper) })
        {
            var receiver = body.gameObject.AddComponent<PlayerDamageReceiver>(); receiver.bodyPart = part; receiver.health = health;
            _receivers[name] = receiver;
        }
        var controllerObject = new GameObject("OpenControllerRig"); controllerObject.transform.SetParent(root.transform, false);
        var controllerRig = controllerObject.AddComponent<OpenControllerRig>();
        var headset = new GameObject("Headset"); headset.transform.SetParent(controllerObject.transform, false);
        // The headset sits at 1.7 m, just above the head body.
        headset.transform.localPosition = new Vector3(0, 1.7f, 0);
        Eye = headset.AddComponent<Camera>(); Eye.tag = "MainCamera";
        // The listener shares the camera's object, so a GetComponentInParent search from the eye,
        // as TinnitusAudio does, finds it first.
        headset.AddComponent<AudioListener>();
        Camera.Registered.Add(Eye);
        controllerRig.headset = headset.transform; controllerRig.cameras = new Il2CppReferenceArray<Camera>(new[] { Eye });
        rig.ControllerRig = controllerRig;
        var avatar = new GameObject("Avatar.Strong").AddComponent<Avatar>(); avatar.transform.SetParent(root.transform, false);
        rig.avatar = avatar; rig.avatarID = avatar.name;
        Rig = rig;
        // Rig is assigned first so BoneLib is handed the finished rig.
        Player.FindObjectReferences(rig);
    }

    /// <summary>Runs frames of 1/72 s for this long, with 0.02 s physics steps between them.</summary>
    public void Run(float seconds)
    {
        // Frames are max(1, round(seconds × 72)). For example, 1 s gives 72 frames, 0.5 s gives
        // 36, and 0 or less still gives 1.
        for (int i = 0, n = Math.Max(1, (int)MathF.Round(seconds / FrameSeconds)); i < n; i++) Frame();
    }

    public void Frame()
    {
        // Both deltas are fixed, and Time.timeScale is not applied to them.
        Time.unscaledDeltaTime = Time.deltaTime = FrameSeconds;
        Time.realtimeSinceStartupAsDouble += FrameSeconds;
        Time.frameCount++;
        _fixedOwed += FrameSeconds;
        // Pays owed time in whole fixed steps. With a 0.02 s step, the debt runs 0.0139 (no step),
        // 0.0278 (step, 0.0078 left), 0.0217 (step, 0.0017 left), and so on. That makes about 50
        // steps per 72 frames.
        while (_fixedOwed >= Time.fixedDeltaTime)
        {
            _fixedOwed -= Time.fixedDeltaTime;
            FixedStep();
        }
        // Comes after this frame's fixed steps, so Update sees any landing that just happened.
        Mod?.OnUpdate();
    }

    /// <summary>
    /// Order per step: advance fixed time, the mod's OnFixedUpdate, rig movement from Walk, the
    /// rig's FixedUpdate, then Simulate. The mod's fixed update therefore sees positions from the
    /// previous step.
    /// </summary>
    private void FixedStep()
    {
        Time.fixedTimeAsDouble += Time.fixedDeltaTime;
        Time.inFixedTimeStep = true;
        Mod?.OnFixedUpdate();
        // Feeds the held stick every step, and State reports it back as LastMovement.
        if (Rig != null) Rig.remapHeptaRig.ApplyMovement(new Vector2(0, Walk), false, Time.fixedDeltaTime);
        if (Rig != null) Rig.FixedUpdate();
        Simulate(Time.fixedDeltaTime);
        Time.inFixedTimeStep = false;
    }

    /// <summary>Forward stick input the player holds, 0..1.</summary>
    public float Walk
    {
        get => _walk;
        // Also writes the left stick axis, so code reading XR input sees the same value.
        set { _walk = value; InputDevices.Set(XRNode.LeftHand, CommonUsages.primary2DAxis, new Vector2(0, value)); }
    }
    private float _walk;

    /// <summary>
    /// Bodies move with their velocities. In the air they fall; when the feet reach the floor
    /// every body stops and each reports the floor contact through its collision collector. On
    /// the ground, friction takes most of any leftover speed each step.
    /// </summary>
    private void Simulate(float dt)
    {
        // Integration is semi-implicit: velocity changes before position. On the ground,
        // velocities shrink to 60% each step, so 1 m/s becomes 0.36 m/s after two steps.
        if (_bodies.Count == 0) return;
        float lowest = float.PositiveInfinity;
        foreach (var (body, _, _) in _bodies)
        {
            if (_airborne) body.velocity += new Vector3(0, -Gravity * dt, 0);
            body.position += body.velocity * dt;
            lowest = Math.Min(lowest, body.position.y);
        }
        // A landing happens when the lowest body reaches 0.05 m or below while airborne.
        if (_airborne && lowest <= .05f)
        {
            _airborne = false;
            // Lifting every body by the same amount puts the lowest one at exactly 0.05 m without
            // changing the rig's shape.
            float lift = .05f - lowest;
            foreach (var (body, collider, collector) in _bodies)
            {
                // Kept before zeroing, because the contact's impulse needs the landing speed.
                Vector3 velocity = body.velocity;
                body.position += new Vector3(0, lift, 0);
                body.velocity = Vector3.zero;
                // A seated landing: the pelvis and everything below it take the floor; the upper
                // body stops with them.
                if (body.position.y > Rig.physicsRig.torso.rbPelvis.position.y + .01f) continue;
                // The closing speed is positive for a downward hit. A landing at −9 m/s gives (0,
                // 9, 0), and the 12 kg pelvis gets an impulse of 108 N·s.
                var closing = new Vector3(0, -velocity.y, 0);
                var collision = new Collision
                {
                    collider = Floor, relativeVelocity = closing, impulse = closing * body.mass,
                    Contacts = new[] { new ContactPoint { point = body.position, normal = Vector3.up, thisCollider = collider, otherCollider = Floor } },
                };
                collector.CollectCollision(collision, null, true);
            }
            if (Rig != null) Rig.physicsRig.physG.isGrounded = true;
        }
        else if (!_airborne)
            foreach (var (body, _, _) in _bodies) body.velocity *= .6f;
    }

    /// <summary>Lifts the rig so that it lands at this speed after a free fall.</summary>
    public void Fall(float speed)
    {
        // Free-fall height is v²/2g, so 9 m/s gives 81 / 19.62 ≈ 4.13 m.
        float height = speed * speed / (2 * Gravity);
        foreach (var (body, _, _) in _bodies) body.position += new Vector3(0, height, 0);
        // The headset is not one of the simulated bodies, so it is raised by hand here and lowered
        // again afterwards.
        Rig.ControllerRig.headset.position += new Vector3(0, height, 0);
        Rig.physicsRig.physG.isGrounded = false;
        _airborne = true;
        // The fall takes v/g seconds, with 0.1 s of margin. For 9 m/s that is about 1.02 s, or 73
        // frames.
        Run(speed / Gravity + .1f);
        Rig.ControllerRig.headset.position -= new Vector3(0, height, 0);
    }

    /// <summary>An attack on one body part, through the game's damage receiver.</summary>
    public void Attack(string part, AttackType type, float damage)
    {
        // Lower-casing lets "Head" match. Before any level the dictionary is empty, so every part
        // throws.
        var receiver = _receivers.GetValueOrDefault(part.ToLowerInvariant())
            ?? throw new ArgumentException($"No body part '{part}'. Parts: {string.Join(", ", _receivers.Keys)}");
        // The hit comes along the chest's backward direction.
        receiver.ReceiveAttack(new Attack { attackType = type, damage = damage, direction = Rig.physicsRig.torso.rbChest.transform.forward * -1f });
    }

    /// <summary>Puts a gun in one hand and fires it.</summary>
    public Gun Fire(bool left)
    {
        var hand = left ? Rig.physicsRig.leftHand : Rig.physicsRig.rightHand;
        // A pistol is made only on a hand's first shot. Later calls reuse it, so ShotsFired
        // accumulates.
        if (hand.m_CurrentAttachedGO == null)
        {
            var gunObject = new GameObject("Pistol"); gunObject.transform.SetParent(hand.transform, false);
            var muzzle = new GameObject("FirePoint"); muzzle.transform.SetParent(gunObject.transform, false);
            var gun = gunObject.AddComponent<Gun>(); gun.firePointTransform = muzzle.transform;
            // The attached object is the muzzle, so the Gun is found through its parent.
            hand.m_CurrentAttachedGO = muzzle;
        }
        var fired = hand.m_CurrentAttachedGO.GetComponentInParent<Gun>();
        fired.OnFire();
        return fired;
    }

    /// <summary>An explosion this far in front of the chest.</summary>
    public void Blast(float distance, float radius = 6f, float power = 140f)
    {
        var chest = Rig.physicsRig.torso.rbChest.position;
        // Offset along world +z from the chest, not along the chest's facing.
        var bomb = new GameObject("Explosion"); bomb.transform.position = chest + new Vector3(0, 0, distance);
        var force = bomb.AddComponent<SimpleExplosionForce>(); force.radius = radius; force.power = power;
        // Called directly after radius and power are set, so both are in place when it runs.
        force.OnEnable();
        // The explosion lives for 36 frames and is then destroyed.
        Run(.5f);
        UnityEngine.Object.Destroy(bomb);
    }

    /// <summary>The avatar switch as the game does it, then BoneLib's postfix event.</summary>
    public bool SwitchAvatar(string name)
    {
        var avatar = new GameObject(name).AddComponent<Avatar>(); avatar.transform.SetParent(Rig.transform, false);
        bool switched = Rig.SwitchAvatar(avatar);
        // Raised whether or not the switch succeeded.
        Hooking.RaiseSwitchAvatarPostfix(avatar);
        return switched;
    }

    /// <summary>Presses a BoneMenu button, flips a bool, or sets a float, found by its name.</summary>
    public string Menu(string name, string value = null)
    {
        // With no root, the null matches the default case and throws.
        switch (Page.Root?.Find(name))
        {
            case FunctionElement button: button.OnElementSelected(); return $"pressed '{name}'";
            // With no value the toggle flips. Otherwise bool.Parse accepts only true or false,
            // ignoring case.
            case BoolElement toggle: toggle.Value = value is null ? !toggle.Value : bool.Parse(value); return $"'{name}' = {toggle.Value}";
            // Parsed with invariant culture, so "0.5" works in any locale. A missing value makes
            // float.Parse throw.
            case FloatElement slider: slider.Value = float.Parse(value, System.Globalization.CultureInfo.InvariantCulture); return $"'{name}' = {slider.Value}";
            default: throw new ArgumentException($"No menu element '{name}'.");
        }
    }

    /// <summary>Writes one value into the saved preferences file, as a user editing it would.</summary>
    public void EditPreference(string name, string value)
    {
        // With no file yet, it starts from a lone "[ImpactBlackout]" header.
        var lines = File.Exists(MelonPreferences.FilePath) ? File.ReadAllLines(MelonPreferences.FilePath).ToList() : new List<string> { "[ImpactBlackout]" };
        // Matches on the trimmed text before the first '=', taking the first match in any section.
        int at = lines.FindIndex(l => l.Split('=')[0].Trim() == name);
        // If an existing file lacks the header, IndexOf gives −1 and the line goes at the very
        // top.
        if (at >= 0) lines[at] = $"{name} = {value}"; else lines.Insert(lines.IndexOf("[ImpactBlackout]") + 1, $"{name} = {value}");
        // Creates the folder, such as "UserData", before the first write.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(MelonPreferences.FilePath))!);
        File.WriteAllLines(MelonPreferences.FilePath, lines);
    }

    /// <summary>Holds the selected breath chord (left trigger and stick click) for this long, then lets go of it alone.</summary>
    public void HoldBreath(float seconds)
    {
        // Trigger at 1 and stick click form the LeftStickAndTrigger chord that
        // BreathController.ReadInput checks.
        InputDevices.Set(XRNode.LeftHand, CommonUsages.trigger, 1f); InputDevices.Set(XRNode.LeftHand, CommonUsages.primary2DAxisClick, true);
        Run(seconds);
        InputDevices.Set(XRNode.LeftHand, CommonUsages.trigger, 0f); InputDevices.Set(XRNode.LeftHand, CommonUsages.primary2DAxisClick, false);
    }

    /// <summary>Black and haze layers of the overlay: alpha, or 0 while hidden.</summary>
    public (float Black, float Haze) Overlay()
    {
        // Takes the highest alpha among active renderers with that name. A renderer without a
        // material counts as 0, and no match gives 0.
        float Alpha(string name) => UnityEngine.Object.FindObjectsOfType<MeshRenderer>().Where(r => r.gameObject.name == name && r.gameObject.activeInHierarchy)
            .Select(r => r.sharedMaterial?.color.a ?? 0f).DefaultIfEmpty(0f).Max();
        return (Alpha("ImpactBlackout.Blackout"), Alpha("ImpactBlackout.Haze"));
    }

    /// <summary>Prefixes and postfixes Harmony holds on any method.</summary>
    public static int PatchCount() => HarmonyLib.Harmony.GetAllPatchedMethods().Sum(m => HarmonyLib.Harmony.GetPatchInfo(m) is { } info ? info.Prefixes.Count + info.Postfixes.Count : 0);

    /// <summary>One line of what the stand-ins hold now.</summary>
    public string State()
    {
        var (black, haze) = Overlay();
        var playing = UnityEngine.Object.FindObjectsOfType<AudioSource>().Where(s => s.isPlaying).Select(s => $"{s.clip?.name}@{s.volume:F2}");
        var filter = UnityEngine.Object.FindObjectsOfType<AudioLowPassFilter>().Select(f => $"{f.gameObject.name}:{f.cutoffFrequency:F0}Hz");
        // Groups the mod's active objects by name, so two "ImpactBlackout.Haze" objects print as
        // "ImpactBlackout.Hazex2".
        var made = UnityEngine.Object.FindObjectsOfType<GameObject>().Where(g => g.name.StartsWith("ImpactBlackout.") && g.activeInHierarchy)
            .GroupBy(g => g.name).Select(g => g.Count() > 1 ? $"{g.Key}x{g.Count()}" : g.Key);
        // Prints "none" without a rig.
        string rig = Rig == null ? "none" : $"pelvisHeight={Rig.physicsRig.pelvisHeightMult:F2} walk={Rig.remapHeptaRig.LastMovement.y:F2} feet={Rig.physicsRig.LastFeetVelocity.magnitude:F2}m/s ragdoll={Rig.physicsRig.ragdolled} health={Rig.health.curr_Health:F0}";
        return $"[state] t={Time.realtimeSinceStartupAsDouble:F2} overlay black={black:F2} haze={haze:F2} | playing: {string.Join(", ", playing)}"
            + $" | filters: {string.Join(", ", filter)} | clips started: {AudioSource.Log.Count} | haptics: {InputDevices.Impulses.Count}"
            + $" | rig: {rig} | objects: {string.Join(", ", made)}";
    }
}
