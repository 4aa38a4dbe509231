/*
 * Holds all of the player's settings as one value type and keeps them valid. Profile.With applies
 * a preset's sensitivity and duration, and Sanitize snaps every number onto its step and range,
 * repairs enum values and turns an edited preset into Custom. ProfileIo.Load reads each key from
 * an IStore, moves settings from older schemas into the current keys, and saves the result back so
 * the migration runs once; Save writes every field plus the schema number and flushes. Speaker
 * turns a voice and tone into a pitch, a gain and a sound set, and Mix turns a profile into a
 * volume for each sound channel.
 */
using System;

namespace ImpactBlackout;

/// The player's settings.
internal struct Profile : IEquatable<Profile>
{
    internal bool Enabled;
    internal bool Muffle;
    internal bool Drop;
    internal bool Brain;
    internal bool SecondImpact;
    internal bool Crablet;
    internal bool Sounds;
    internal bool Bleeding;
    internal bool Falls;
    internal bool Blood;
    internal bool Cardiac;
    internal bool Fractures;
    internal bool Internal;
    internal bool Stroke;
    internal Preset Preset;
    internal float Sensitivity;
    internal float Duration;
    internal float Opacity;
    internal Voice Voice;
    internal Tone Tone;
    internal bool Breathing;
    internal bool IdleBreathing;
    internal bool Grunts;
    internal bool FemaleBody;
    internal bool RememberVoice;
    internal bool Tear;
    internal bool Cyst;
    internal bool HeadRush;
    internal bool Panic;
    internal bool BloodFaint;
    internal float Master;
    internal float HeartVolume;
    internal float BodyVolume;
    internal float VoiceVolume;
    internal float RingVolume;

    /// <summary>
    /// FemaleBody and RememberVoice are not set here, so both start false.
    /// </summary>
    internal static Profile Default => new()
    {
        Enabled = true,
        Muffle = true,
        Drop = true,
        Brain = true,
        SecondImpact = true,
        Crablet = true,
        Sounds = true,
        Bleeding = true,
        Falls = true,
        Blood = true,
        Cardiac = true,
        Fractures = true,
        Internal = true,
        Stroke = true,
        Preset = ImpactBlackout.Preset.Arcade,
        Sensitivity = 1f,
        Duration = 3f,
        Opacity = 0.92f,
        Voice = ImpactBlackout.Voice.Male,
        Tone = ImpactBlackout.Tone.Natural,
        Breathing = true,
        IdleBreathing = true,
        Grunts = true,
        Master = 1f,
        HeartVolume = 1f,
        BodyVolume = 1f,
        VoiceVolume = 1f,
        RingVolume = 1f,
        Tear = true,
        Cyst = true,
        HeadRush = true,
        Panic = true,
        BloodFaint = true,
    };

    /// <summary>
    /// Built fresh on each read from the current Voice and Tone.
    /// </summary>
    internal Speaker Speaker => new(Voice, Tone);

    /// Sensitivity and duration of a preset.
    internal static (float Sensitivity, float Duration) Values(Preset p) => p switch
    {
        ImpactBlackout.Preset.Realistic => (1.25f, 4.5f),
        ImpactBlackout.Preset.Brutal => (1.75f, 7f),
        _ => (1f, 3f),
    };

    /// <summary>
    /// Returns a copy and leaves this one as it is; Custom keeps the current sensitivity and
    /// duration, and any other preset overwrites them with its own values.
    /// </summary>
    internal Profile With(Preset p)
    {
        Profile result = this;
        result.Preset = p;
        if (p != ImpactBlackout.Preset.Custom)
            (result.Sensitivity, result.Duration) = Values(p);
        return result;
    }

    /// <summary>
    /// Divides by the step, rounds, multiplies back, then rounds to two decimals to drop float
    /// residue before clamping: 1.23 with step 0.05 gives 24.6, then 25, then 1.25. NaN or infinity
    /// returns the fallback.
    /// </summary>
    private static float Bound(float v, float min, float max, float step, float fallback)
    {
        if (!float.IsFinite(v)) return fallback;
        return Math.Clamp(MathF.Round(MathF.Round(v / step) * step, 2), min, max);
    }

    /// <summary>
    /// After this call no float field holds NaN or infinity and each enum field is back in the
    /// range it accepts.
    /// </summary>
    internal Profile Sanitize()
    {
        Profile result = this;
        result.Sensitivity = Bound(Sensitivity, 0.25f, 2.5f, 0.05f, 1f);
        result.Duration = Bound(Duration, 1f, 10f, 0.5f, 3f);
        result.Opacity = Bound(Opacity, 0.3f, 1f, 0.01f, 0.92f);
        result.Master = Bound(Master, 0f, 1f, 0.05f, 1f);
        result.HeartVolume = Bound(HeartVolume, 0f, 1f, 0.05f, 1f);
        result.BodyVolume = Bound(BodyVolume, 0f, 1f, 0.05f, 1f);
        result.VoiceVolume = Bound(VoiceVolume, 0f, 1f, 0.05f, 1f);
        result.RingVolume = Bound(RingVolume, 0f, 1f, 0.05f, 1f);
        if ((int)result.Voice is < 0 or > 2) result.Voice = ImpactBlackout.Voice.Male;
        if ((int)result.Tone is < 0 or > 2) result.Tone = ImpactBlackout.Tone.Natural;
        // Preset accepts 0 to 3 here, while the older-schema path in Load allows only 0 to 2.
        if ((int)result.Preset is < 0 or > 3) result.Preset = ImpactBlackout.Preset.Arcade;

        // A preset whose values were changed is a custom one.
        if (result.Preset != ImpactBlackout.Preset.Custom)
        {
            (float sensitivity, float duration) = Values(result.Preset);
            // Runs on the values just snapped by Bound, so Realistic with Sensitivity 1.3 instead
            // of 1.25 leaves here as Custom.
            if (result.Sensitivity != sensitivity || result.Duration != duration)
                result.Preset = ImpactBlackout.Preset.Custom;
        }
        return result;
    }

    /// <summary>
    /// Compares every field; floats use ==, so a profile holding NaN is not equal even to itself,
    /// which Sanitize rules out.
    /// </summary>
    public bool Equals(Profile o) =>
        Enabled == o.Enabled && Muffle == o.Muffle && Drop == o.Drop && Brain == o.Brain &&
        SecondImpact == o.SecondImpact && Crablet == o.Crablet && Sounds == o.Sounds &&
        Bleeding == o.Bleeding && Falls == o.Falls && Blood == o.Blood && Cardiac == o.Cardiac &&
        Fractures == o.Fractures && Internal == o.Internal && Stroke == o.Stroke &&
        Preset == o.Preset && Sensitivity == o.Sensitivity && Duration == o.Duration &&
        Opacity == o.Opacity && Voice == o.Voice && Tone == o.Tone && Breathing == o.Breathing &&
        IdleBreathing == o.IdleBreathing && Grunts == o.Grunts && FemaleBody == o.FemaleBody &&
        RememberVoice == o.RememberVoice && Master == o.Master && HeartVolume == o.HeartVolume &&
        BodyVolume == o.BodyVolume && VoiceVolume == o.VoiceVolume && RingVolume == o.RingVolume &&
        Tear == o.Tear && Cyst == o.Cyst && HeadRush == o.HeadRush && Panic == o.Panic &&
        BloodFaint == o.BloodFaint;

    public override bool Equals(object o) => o is Profile p && Equals(p);

    /// <summary>
    /// HashCode.Combine takes at most eight values, so the fields are hashed in five groups and the
    /// group hashes combined; the groups cover the same fields as Equals, so equal profiles hash
    /// alike.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(
            HashCode.Combine(Enabled, Muffle, Drop, Brain, SecondImpact, Crablet, Sounds, Bleeding),
            HashCode.Combine(Falls, Blood, Cardiac, Fractures, Internal, Stroke, Preset),
            HashCode.Combine(Sensitivity, Duration, Opacity, Voice, Tone, Breathing, IdleBreathing, Grunts),
            HashCode.Combine(FemaleBody, RememberVoice, Master, HeartVolume, BodyVolume, VoiceVolume, RingVolume, Tear),
            HashCode.Combine(Cyst, HeadRush, Panic, BloodFaint));
}

/// Reads and writes the settings, migrating older schemas.
internal static class ProfileIo
{
    /// <summary>
    /// Key names kept as stored, so they differ from the field names; the V1 keys are read only
    /// during migration and never written.
    /// </summary>
    internal const string Category = "ImpactBlackout";
    internal const string KEnabled = "Enabled";
    internal const string KPreset = "RealismPreset";
    internal const string KOpacity = "MaxBlackoutAlpha";
    internal const string KMuffle = "MuffleDuringBlackout";
    internal const string KSensitivity = "ImpactSensitivity";
    internal const string KDuration = "BlackoutDuration";
    internal const string KDrop = "DropItemsOnKnockout";
    internal const string KBrain = "BrainDamage";
    internal const string KSecond = "SecondImpactSyndrome";
    internal const string KCrablet = "CrabletSuffocation";
    internal const string KSounds = "InjurySounds";
    internal const string KBleeding = "BleedingOut";
    internal const string KFalls = "FallDamage";
    internal const string KBlood = "BloodOnScreen";
    internal const string KCardiac = "RandomFaintsAndHeartAttacks";
    internal const string KFractures = "BrokenArms";
    internal const string KInternal = "InternalBleeding";
    internal const string KStroke = "RandomStrokes";
    internal const string KSchema = "SettingsSchema";
    internal const string KVoice = "RespiratoryVoice";
    internal const string KTone = "FemaleVoiceTone";
    internal const string KIdle = "FemaleQuietIdleBreathing";
    internal const string KGrunts = "ImpactBreathCatch";
    internal const string KRemember = "RememberVoicePerAvatar";
    internal const string KTear = "ArteryTears";
    internal const string KCyst = "OvarianCysts";
    internal const string KHeadRush = "StandingHeadRushEnabled";
    internal const string KPanic = "PanicAttacks";
    internal const string KBloodFaint = "FaintAtBlood";
    internal const string KBreathing = "BreathingSounds";
    internal const string KFemaleBody = "FemalePhysiology";
    internal const string KAvatars = "AvatarVoices";
    internal const string KMaster = "MasterVolume";
    internal const string KHeartVolume = "HeartbeatLevel";
    internal const string KBodyVolume = "BoneAndImpactLevel";
    internal const string KVoiceVolume = "VoiceLevel";
    internal const string KRingVolume = "RingingLevel";
    internal const string KRagdoll = "ProgressiveRagdollOnBlackout";
    internal const string V1Threshold = "MinImpactThreshold";
    internal const string V1Hold = "HoldDurationMultiplier";
    internal const string V1RigEffects = "PhysicalRigEffects";
    internal const string V1RigMode = "RigControlMode";
    internal const string V1Breathing = "BreathingAndGaspAudioEnabled";
    internal const string V1Female = "FemaleBreathingVoice";
    internal const string V1Heartbeat = "HeartbeatEnabled";
    internal const string V1Ringing = "TinnitusEnabled";
    /// <summary>
    /// Written on each Save; Load skips migration once the stored value reaches it.
    /// </summary>
    internal const int Schema = 3;

    /// <summary>
    /// Each read passes the matching default as its fallback argument; Voice, HeartVolume and
    /// RingVolume are read afterwards because they depend on older keys.
    /// </summary>
    internal static Profile Load(IStore s)
    {
        Profile d = Profile.Default;
        Profile p = new()
        {
            Enabled = s.Get(KEnabled, d.Enabled),
            Muffle = s.Get(KMuffle, d.Muffle),
            Preset = (Preset)s.Get(KPreset, (int)d.Preset),
            Opacity = s.Get(KOpacity, d.Opacity),
            Sensitivity = s.Get(KSensitivity, d.Sensitivity),
            Duration = s.Get(KDuration, d.Duration),
            Drop = s.Get(KDrop, d.Drop),
            Brain = s.Get(KBrain, d.Brain),
            SecondImpact = s.Get(KSecond, d.SecondImpact),
            Crablet = s.Get(KCrablet, d.Crablet),
            Sounds = s.Get(KSounds, d.Sounds),
            Bleeding = s.Get(KBleeding, d.Bleeding),
            Falls = s.Get(KFalls, d.Falls),
            Blood = s.Get(KBlood, d.Blood),
            Cardiac = s.Get(KCardiac, d.Cardiac),
            Fractures = s.Get(KFractures, d.Fractures),
            Internal = s.Get(KInternal, d.Internal),
            Stroke = s.Get(KStroke, d.Stroke),
            Tone = (Tone)s.Get(KTone, (int)d.Tone),
            Breathing = s.Get(KBreathing, d.Breathing),
            IdleBreathing = s.Get(KIdle, d.IdleBreathing),
            Grunts = s.Get(KGrunts, d.Grunts),
            FemaleBody = s.Get(KFemaleBody, d.FemaleBody),
            RememberVoice = s.Get(KRemember, d.RememberVoice),
            Tear = s.Get(KTear, d.Tear),
            Cyst = s.Get(KCyst, d.Cyst),
            HeadRush = s.Get(KHeadRush, d.HeadRush),
            Panic = s.Get(KPanic, d.Panic),
            BloodFaint = s.Get(KBloodFaint, d.BloodFaint),
            Master = s.Get(KMaster, d.Master),
            BodyVolume = s.Get(KBodyVolume, d.BodyVolume),
            VoiceVolume = s.Get(KVoiceVolume, d.VoiceVolume),
        };

        // Older settings had separate on/off switches for the voice, heartbeat and ringing.
        int voice = s.Get(KVoice, -1);
        // A stored voice from 0 to 2 wins; otherwise the older switches decide, and breathing
        // turned off beats the female flag.
        p.Voice = voice is >= 0 and <= 2
            ? (Voice)voice
            : !s.Get(V1Breathing, true) ? Voice.Off
            : s.Get(V1Female, false) ? Voice.Female
            : Voice.Male;
        // The older switch only picks the fallback: a disabled heartbeat with no new key gives
        // volume 0, and a stored new key overrides it.
        p.HeartVolume = s.Get(KHeartVolume, s.Get(V1Heartbeat, true) ? d.HeartVolume : 0f);
        p.RingVolume = s.Get(KRingVolume, s.Get(V1Ringing, true) ? d.RingVolume : 0f);

        int schema = s.Get(KSchema, 0);
        // Already current: returns without writing back.
        if (schema >= Schema) return p.Sanitize();

        if (schema == 2)
        {
            // Schema 2 kept the drop choice under the ragdoll key, so that value replaces the one
            // read from KDrop.
            p.Drop = s.Get(KRagdoll, true);
        }
        else
        {
            // Every schema below 2 that is not 2 itself, including a missing one read as 0, takes
            // this branch.
            float threshold = s.Get(V1Threshold, 28f);
            float hold = s.Get(V1Hold, 1f);
            bool rigEffects = s.Get(V1RigEffects, true);
            bool ragdoll = s.Get(KRagdoll, true);
            int rigMode = s.Get(V1RigMode, 0);

            // Sensitivity and duration restart from the preset, and the older threshold and hold
            // then replace them only when they differ from their old defaults of 28 and 1.
            if ((int)p.Preset is < 0 or > 2) p.Preset = Preset.Arcade;
            (p.Sensitivity, p.Duration) = Profile.Values(p.Preset);
            if (float.IsFinite(threshold) && threshold > 0f && threshold != 28f)
                p.Sensitivity = 28f / threshold;
            if (float.IsFinite(hold) && hold > 0f && hold != 1f)
                p.Duration = 3f * hold;
            // Dropping stays on only if rig effects and ragdoll were both on and the rig mode was
            // not 1.
            p.Drop = rigEffects && rigMode != 1 && ragdoll;
        }

        p = p.Sanitize();
        // Writing the schema number here makes the next Load take the early return.
        Save(s, p);
        return p;
    }

    /// <summary>
    /// Enums are stored as ints; the older keys are left in the store untouched.
    /// </summary>
    internal static void Save(IStore s, Profile p)
    {
        s.Set(KEnabled, p.Enabled);
        s.Set(KMuffle, p.Muffle);
        s.Set(KPreset, (int)p.Preset);
        s.Set(KOpacity, p.Opacity);
        s.Set(KSensitivity, p.Sensitivity);
        s.Set(KDuration, p.Duration);
        s.Set(KDrop, p.Drop);
        s.Set(KBrain, p.Brain);
        s.Set(KSecond, p.SecondImpact);
        s.Set(KCrablet, p.Crablet);
        s.Set(KSounds, p.Sounds);
        s.Set(KBleeding, p.Bleeding);
        s.Set(KFalls, p.Falls);
        s.Set(KBlood, p.Blood);
        s.Set(KCardiac, p.Cardiac);
        s.Set(KFractures, p.Fractures);
        s.Set(KInternal, p.Internal);
        s.Set(KStroke, p.Stroke);
        s.Set(KVoice, (int)p.Voice);
        s.Set(KTone, (int)p.Tone);
        s.Set(KBreathing, p.Breathing);
        s.Set(KIdle, p.IdleBreathing);
        s.Set(KGrunts, p.Grunts);
        s.Set(KFemaleBody, p.FemaleBody);
        s.Set(KTear, p.Tear);
        s.Set(KCyst, p.Cyst);
        s.Set(KHeadRush, p.HeadRush);
        s.Set(KPanic, p.Panic);
        s.Set(KBloodFaint, p.BloodFaint);
        s.Set(KRemember, p.RememberVoice);
        s.Set(KMaster, p.Master);
        s.Set(KHeartVolume, p.HeartVolume);
        s.Set(KBodyVolume, p.BodyVolume);
        s.Set(KVoiceVolume, p.VoiceVolume);
        s.Set(KRingVolume, p.RingVolume);
        s.Set(KSchema, Schema);
        // Flush comes after the schema number, so one call writes every key.
        s.Flush();
    }
}

/// The voice and tone a breathing set is played in.
internal readonly struct Speaker
{
    /// <summary>
    /// Matches the four values Set can return, 0 to 3.
    /// </summary>
    internal const int Sets = 4;

    internal readonly Voice Voice;
    internal readonly Tone Tone;

    internal Speaker(Voice voice, Tone tone)
    {
        Voice = voice;
        Tone = tone;
    }

    internal bool Female => Voice == ImpactBlackout.Voice.Female;

    /// <summary>
    /// A male or Off voice always plays at pitch 1; only a female voice takes the tone's pitch.
    /// </summary>
    internal float Pitch =>
        !Female ? 1f : Tone switch
        {
            ImpactBlackout.Tone.Soft => 1.08f,
            ImpactBlackout.Tone.Low => 0.9f,
            _ => 1f,
        };

    /// <summary>
    /// Only a female Soft voice is quieter, at 0.84.
    /// </summary>
    internal float Gain => !Female || Tone != ImpactBlackout.Tone.Soft ? 1f : 0.84f;

    /// <summary>
    /// Male and Off share set 0; a female voice uses set 1 plus its tone's number, clamped to 0–2.
    /// </summary>
    internal int Set => !Female ? 0 : 1 + Math.Clamp((int)Tone, 0, 2);

    /// <summary>
    /// Reverses Set: 1 to 3 gives a female voice with tone set - 1, and any other number gives male
    /// Natural.
    /// </summary>
    internal static Speaker OfSet(int set) =>
        set < 1 || set > 3
            ? new Speaker(ImpactBlackout.Voice.Male, ImpactBlackout.Tone.Natural)
            : new Speaker(ImpactBlackout.Voice.Female, (Tone)(set - 1));
}

/// The volume of each sound channel.
internal struct Mix
{
    internal float Master;
    internal float Heart;
    internal float Body;
    internal float Voice;
    internal float Ring;

    /// <summary>
    /// Sounds turned off gives an all-zero mix, which silences every channel.
    /// </summary>
    internal static Mix From(in Profile p)
    {
        if (!p.Sounds) return default;
        return new Mix
        {
            Master = p.Master,
            Heart = p.HeartVolume,
            Body = p.BodyVolume,
            Ring = p.RingVolume,
            Voice = p.Voice != ImpactBlackout.Voice.Off ? p.VoiceVolume * p.Speaker.Gain : 0f,
        };
    }

    /// <summary>
    /// Any channel other than Heart, Body and Voice uses the Ring level; the result is master times
    /// channel, so 0.5 and 0.8 give 0.4.
    /// </summary>
    internal float Level(Channel c)
    {
        float level = c switch
        {
            Channel.Heart => Heart,
            Channel.Body => Body,
            Channel.Voice => Voice,
            _ => Ring,
        };
        return Clean(Master) * Clean(level);
    }

    /// <summary>
    /// The cue's own gain is cleaned and scaled by the level of the channel that Synth.ChannelOf
    /// gives for the cue.
    /// </summary>
    internal float Gain(Cue cue, float gain) => Clean(gain) * Level(Synth.ChannelOf(cue));

    /// <summary>
    /// NaN or infinity becomes 0 and any other value is clamped to 0–1.
    /// </summary>
    private static float Clean(float v) => !float.IsFinite(v) ? 0f : Math.Clamp(v, 0f, 1f);
}
