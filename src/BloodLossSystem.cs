/*
 * Tracks blood volume from 1 down to 0, draining by BleedRate per Tick. Wound adds .014 per unit
 * strength up to a cap of .03. Bandage stops bleeding and Heal restores both.
 */
using System;

namespace ImpactBlackout;

internal sealed class BloodLossSystem
{
	public float Volume { get; private set; } = 1;
	public float BleedRate { get; private set; }
	public float Deficit => 1 - Volume;
	public float WalkScale => Deficit > .55f ? .65f : 1;
	public float HandSoftness => .045f * Math.Clamp((Deficit - .4f) / .35f, 0, 1);
	public void Wound(float strength) { if (float.IsFinite(strength) && strength > 0) BleedRate = Math.Clamp(BleedRate + .014f * strength, 0, .03f); }
	public void Tick(float delta) => Volume = Math.Max(0, Volume - BleedRate * delta); public void Bandage() => BleedRate = 0;
	public void Preview() { Volume = Math.Min(Volume, .42f); Wound(.35f); } public void Heal() { Volume = 1; BleedRate = 0; }
}
