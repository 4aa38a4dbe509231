/*
 * Exercises the mod end to end through a Game host that loads it with a fresh preferences file for
 * each test, drives frames, levels, menus, attacks, falls, blasts and input, and then reads the
 * overlay, the log, the created objects and the recorded haptics and audio. Most tests load a
 * level first. A few build BlackoutController or ProceduralAudioEngine directly to check one piece
 * without the host. The engine stubs keep their state in static lists (registered cameras and
 * colliders, the audio log, haptic impulses), so these tests share that state.
 */
using BoneLib;
using BoneLib.BoneMenu;
using HarmonyLib;
using ImpactBlackout.Host;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using MelonLoader;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ImpactBlackout.Tests;

/// <summary>Each test loads the mod as the host does, into a level unless it says otherwise.</summary>
public sealed class ModTests : IDisposable
{
    /// <summary>
    /// Each instance gets its own folder under the temp path, so one test's saved preferences can
    /// never be read by another.
    /// </summary>
    private readonly string _file = Path.Combine(Path.GetTempPath(), $"ImpactBlackout-{Guid.NewGuid():N}", "MelonPreferences.cfg");
    private readonly Game _game;

    public ModTests() { _game = new Game(_file); _game.Load(); }

    public void Dispose()
    {
        // The mod is deinitialized only while it still owns patches, so
        // Deinitialize_RemovesHooksAndPatches, which has already done so, is not deinitialized a
        // second time.
        if (_game.Mod.HarmonyInstance.GetPatchedMethods().Any()) _game.Mod.OnDeinitializeMelon();
        if (Directory.Exists(Path.GetDirectoryName(_file))) Directory.Delete(Path.GetDirectoryName(_file)!, true);
    }

    /// <summary>
    /// Only objects active in the hierarchy count, so an object that is deactivated rather than
    /// destroyed reads as gone.
    /// </summary>
    private bool Made(string name) => UnityEngine.Object.FindObjectsOfType<GameObject>().Any(g => g.name == name && g.activeInHierarchy);
    private float MaxBlack(float seconds)
    {
        float max = 0;
        // Steps seconds times 72 frames and keeps the darkest overlay value seen, so a short peak
        // between checks is not missed; 1.5 seconds gives 108 frames.
        for (int i = 0; i < (int)(seconds * 72); i++) { _game.Frame(); max = Math.Max(max, _game.Overlay().Black); }
        return max;
    }

    [Fact]
    public void Load_BuildsMenuPreferencesAndPatches()
    {
        // These two names come from the mod's test buttons in the BoneMenu root, so finding them
        // shows the menu was built during Load.
        Assert.NotNull(Page.Root.Find("Test Heavy Knockout"));
        Assert.NotNull(Page.Root.Find("Test Floor Blood Trail Crawl"));
        Assert.NotNull(MelonPreferences.GetCategory("ImpactBlackout").GetEntry("Enabled"));
        // Each hooked game method must report at least one Harmony patch owner; this covers the
        // damage, gun, collision, avatar switch, player lookup and physics rig hooks.
        foreach (var method in new[] { AccessTools.Method(typeof(PlayerDamageReceiver), "ReceiveAttack"), AccessTools.Method(typeof(Gun), "OnFire"),
            AccessTools.Method(typeof(CollisionCollector), "CollectCollision"), AccessTools.Method(typeof(RigManager), "SwitchAvatar"),
            AccessTools.Method(typeof(Player), "FindObjectReferences"), AccessTools.Method(typeof(PhysicsRig), "OnAfterFixedUpdate") })
            Assert.NotEmpty(Harmony.GetPatchInfo(method).Owners);
    }

    [Fact]
    public void Level_BindsToTheHeadset_AndUnloadReleasesEverything()
    {
        _game.LoadLevel();
        Assert.Contains(_game.Log, line => line.Contains("Overlay attached to camera 'Headset'"));
        Assert.True(Made("ImpactBlackout.Tinnitus") && Made("ImpactBlackout.Heartbeat"));
        _game.UnloadLevel();
        Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<GameObject>(), g => g.name.StartsWith("ImpactBlackout."));
    }

    [Fact]
    public void FocusLoss_CancelsTheRunningBlackout()
    {
        _game.LoadLevel();
        _game.Menu("Test Heavy Knockout");
        // The heavy knockout must reach above 0.9 black within 1.5 seconds before focus is taken
        // away; otherwise the drop to exactly 0 would prove nothing.
        Assert.True(MaxBlack(1.5f) > .9f);
        Application.isFocused = false;
        _game.Run(.1f);
        Assert.Equal(0f, _game.Overlay().Black);
    }

    [Fact]
    public void HardLanding_DarkensHoldsAndFades_ButALightOneDoesNot()
    {
        _game.LoadLevel();
        _game.Fall(2.5f);
        // A 2.5 fall must neither darken the view past 0.05 nor log a landing evaluation at all,
        // which shows it is filtered out before evaluation.
        Assert.True(MaxBlack(2) < .05f);
        Assert.DoesNotContain(_game.Log, line => line.Contains("Landing evaluated"));
        _game.Fall(9f);
        Assert.True(MaxBlack(2) > .5f);
        Assert.Contains(_game.Log, line => line.Contains("Landing evaluated: drop=4.1m"));
        _game.Run(20);
        // Twenty further seconds let the hold and fade finish, so the overlay must have fallen
        // back below 0.15.
        Assert.True(_game.Overlay().Black < .15f);
    }

    [Fact]
    public void BulletToAnArm_FracturesIt_WhenBulletFracturesAreOn()
    {
        _game.LoadLevel();
        _game.Attack("leftarm", AttackType.Piercing, 30);
        // The first arm hit, with bullet fractures still at their default, must not fracture; the
        // same hit after switching the option on must.
        _game.Run(.5f);
        Assert.DoesNotContain(_game.Log, line => line.Contains("FRACTURE: left arm"));
        _game.Menu("Bullet Limb Fractures", "true");
        _game.Attack("leftarm", AttackType.Piercing, 30);
        _game.Run(.5f);
        Assert.Contains(_game.Log, line => line.Contains("FRACTURE: left arm"));
    }

    [Fact]
    public void WeakBluntHits_AreIgnored_AndBulletsLeaveWounds()
    {
        _game.LoadLevel();
        _game.Attack("chest", AttackType.Blunt, 10);
        _game.Run(.5f);
        Assert.False(Made("ImpactBlackout.BodyBlood"));
        _game.Attack("chest", AttackType.Piercing, 30);
        _game.Run(.5f);
        Assert.True(Made("ImpactBlackout.BodyBlood"));
    }

    [Fact]
    public void Recoil_OfAGunInAFracturedHand_Hurts()
    {
        _game.LoadLevel();
        _game.Menu("Bullet Limb Fractures", "true");
        _game.Attack("leftarm", AttackType.Piercing, 30);
        _game.Run(6);
        int before = UnityEngine.XR.InputDevices.Impulses.Count;
        _game.Run(.3f);
        // The idle count is the impulses sent over 0.3 seconds without firing; the shot must then
        // produce more impulses than that baseline over the same span, so steady background
        // haptics cannot pass the test on their own.
        int idle = UnityEngine.XR.InputDevices.Impulses.Count - before;
        _game.Fire(left: true);
        _game.Run(.3f);
        Assert.True(UnityEngine.XR.InputDevices.Impulses.Count - before - idle > idle);
    }

    [Fact]
    public void NearbyBlast_RingsTheEarsAndMufflesTheGame()
    {
        _game.LoadLevel();
        _game.Blast(2);
        Assert.Contains(UnityEngine.Object.FindObjectsOfType<AudioSource>(), s => s.isPlaying && s.clip.name.Contains("Ring"));
        Assert.Contains(UnityEngine.Object.FindObjectsOfType<AudioLowPassFilter>(), f => f.gameObject.name == "Headset" && f.cutoffFrequency < 5000);
    }

    [Fact]
    public void HoldingTheBreath_DarkensTheView()
    {
        _game.LoadLevel();
        _game.HoldBreath(8);
        Assert.True(_game.Overlay().Black > .3f);
    }

    [Fact]
    public void BreathHold_AfterAMicrosleep_RecoversAtFullLength()
    {
        // The preferences callback is a no-op because no preferences file is involved in this
        // test.
        var preferences = new ModPreferences(_ => { });
        var blackout = new BlackoutController();
        blackout.StartTrauma(100, 1, preferences);
        double t = 100;
        // The loops tick at 50 Hz in three phases: five seconds after the trauma starts, two
        // seconds with the breath held, then three more plain seconds, after which the stage must
        // have reached Groggy.
        for (; t < 105; t += .02) blackout.Tick(t, preferences);
        for (; t < 107; t += .02) blackout.Tick(t, preferences, new BreathFrame(true, 0));
        for (; t < 110; t += .02) blackout.Tick(t, preferences);
        Assert.Equal(BlackoutStage.Groggy, blackout.Stage);
    }

    [Fact]
    public void TraumaAudio_PlaysTheLastCue_AndStaysBound()
    {
        var audio = new ProceduralAudioEngine();
        // The camera is a bare GameObject that no level has registered, so this checks that Bind
        // and Play work outside the host.
        audio.Bind(new GameObject("Eye").AddComponent<Camera>(), _ => { });
        audio.Play(TraumaCue.Ground, new ModPreferences(_ => { }));
        Assert.True(Made("ImpactBlackout.TraumaAudio"));
    }

    [Fact]
    public void Knockout_PlaysRingAndHeartbeat_AndRagdollsTheRigUntilHealed()
    {
        _game.LoadLevel();
        _game.Menu("Test Heavy Knockout");
        _game.Run(2);
        Assert.True(_game.Rig.physicsRig.ragdolled);
        Assert.Contains(AudioSource.Log, clip => clip.Contains("LubDub"));
        Assert.Contains(UnityEngine.Object.FindObjectsOfType<AudioSource>(), s => s.isPlaying && s.clip.name.Contains("Ring"));
        _game.Menu("Reset / Heal All Whole-Level Injuries");
        _game.Run(.5f);
        Assert.False(_game.Rig.physicsRig.ragdolled);
    }

    [Fact]
    public void ShatteredLegs_SlowTheWalkingRig()
    {
        _game.LoadLevel();
        _game.Walk = 1;
        _game.Run(1);
        // The healthy speed is measured after one second of walking, and shattered legs must bring
        // it below 90 percent of that.
        float healthy = _game.Rig.physicsRig.LastFeetVelocity.magnitude;
        _game.Menu("Test Shatter Legs");
        _game.Run(1);
        Assert.True(_game.Rig.physicsRig.LastFeetVelocity.magnitude < healthy * .9f);
    }

    [Fact]
    public void FloorBloodTrailTest_LeavesBloodOnTheFloor()
    {
        _game.LoadLevel();
        _game.Menu("Test Floor Blood Trail Crawl");
        _game.Run(4);
        Assert.True(Made("ImpactBlackout.FloorBlood"));
    }

    [Fact]
    public void AvatarSwitch_WipesTheWounds()
    {
        _game.LoadLevel();
        _game.Attack("chest", AttackType.Piercing, 30);
        _game.Run(.5f);
        Assert.True(Made("ImpactBlackout.BodyBlood"));
        // The switch itself must succeed; only then is the absence of body blood evidence that the
        // wounds were wiped.
        Assert.True(_game.SwitchAvatar("Avatar.Other"));
        _game.Run(1);
        Assert.False(Made("ImpactBlackout.BodyBlood"));
    }

    [Fact]
    public void MenuChoices_AreSavedToThePreferencesFile()
    {
        _game.Menu("Brutal");
        _game.Menu("Tinnitus Volume", "0.8");
        string saved = File.ReadAllText(_file);
        // The Brutal preset is stored as the number 2 in the file, and the slider value is written
        // as it was entered.
        Assert.Contains("RealismPreset = 2", saved);
        Assert.Contains("TinnitusVolume = 0.8", saved);
    }

    [Fact]
    public void Reload_TakesEffect_AndClampsOutOfRangeValues()
    {
        _game.LoadLevel();
        _game.EditPreference("Enabled", "false");
        // 500 is outside the allowed range for MinImpactThreshold; after the reload the file must
        // hold 80, and with Enabled off the knockout must leave the view completely clear.
        _game.EditPreference("MinImpactThreshold", "500");
        MelonPreferences.Load();
        _game.Menu("Test Heavy Knockout");
        Assert.Equal(0f, MaxBlack(1.5f));
        Assert.Contains("MinImpactThreshold = 80", File.ReadAllText(_file));
    }

    [Fact]
    public void Deinitialize_RemovesHooksAndPatches()
    {
        _game.Mod.OnDeinitializeMelon();
        Assert.Equal(0, Game.PatchCount());
        // Both patches and hook subscribers must drop to zero, so nothing from the mod stays
        // attached to the game after deinitialization.
        Assert.Equal(0, Hooking.Subscribers);
    }
}
