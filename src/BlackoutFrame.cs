/*
 * Holds one frame's worth of screen-darkening, tunnel-vision and ringing/heartbeat audio levels as
 * a value type, with Clear as the neutral resting state.
 */
using MelonLoader;
using UnityEngine;
using BoneLib;

namespace ImpactBlackout
{
    internal record struct BlackoutFrame(
        float BlackAlpha,
        float VeilGray,
        float TunnelAlpha,
        float TunnelRadius,
        float GameClarity,
        float RingGain,
        float RingPitch,
        float HeartGain,
        float HeartBpm,
        float HeartMuffle)
    {
        /// <summary>
        /// Breathing, pulse and spatter are settable extras outside the constructor, so Clear
        /// leaves them at zero.
        /// </summary>
        public static readonly BlackoutFrame Clear = new(
            BlackAlpha: 0f,
            VeilGray: 0f,
            TunnelAlpha: 0f,
            TunnelRadius: OpenRadius,
            GameClarity: 1f,
            RingGain: 0f,
            RingPitch: 1f,
            HeartGain: 0f,
            HeartBpm: 70f,
            HeartMuffle: 0f);

        /// <summary>
        /// OpenRadius is the fully open tunnel radius that Clear uses; PinholeRadius is the much
        /// smaller radius.
        /// </summary>
        public const float OpenRadius = 1.65f;
        public const float PinholeRadius = 0.022f;

        /// <summary>
        /// These are settable on a record struct, so they can be changed on a copy, for example
        /// through a with-expression, without changing the constructor's parameters.
        /// </summary>
        public float BreathingGain { get; set; }
        public float BreathingRate { get; set; }
        public float PulseThrob { get; set; }
        public float BloodSpatter { get; set; }
    }
}
