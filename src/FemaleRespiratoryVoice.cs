/*
 * Makes one sample per call of a breathy voice. A phase oscillator with three harmonics sits near
 * 207 Hz, rises briefly at onset and wobbles slowly. It is mixed with noise shaped by two
 * resonators and with the raw breath input. State persists between calls, so calls must come once
 * per sample, in order, at the constructed rate.
 */
namespace ImpactBlackout;

internal struct FemaleRespiratoryVoice
{
   private const float Tau = MathF.PI * 2;
   private readonly float _phaseStep;
   private Resonance _mouth, _air;
   private float _phase;

   public FemaleRespiratoryVoice(int rate)
   {
      _phaseStep = Tau / rate;
      _mouth = new(rate, 865, 275);
      _air = new(rate, 2340, 700);
      _phase = 0;
   }

   public float Sample(float time, float breath, float noise, float voicing)
   {
      // Ramps up over the first 1/14 s and then decays; at that moment attack is about .76, adding
      // about 37 Hz.
      float attack = Math.Clamp(time * 14, 0, 1) * MathF.Exp(-3.8f * time);
      float frequency = 207 + 49 * attack + 12 * MathF.Sin(1.62f * MathF.PI * time)
      + 2 * MathF.Sin(9.4f * MathF.PI * time) + 2 * noise;
      _phase += frequency * _phaseStep;
      // One subtraction keeps the phase in [0, Tau) while the frequency stays below the rate.
      if (_phase >= Tau) _phase -= Tau;
      float glottis = MathF.Sin(_phase) * .14f + MathF.Sin(2 * _phase + .2f) * .08f
                      + MathF.Sin(3 * _phase + .49f) * .043f;
      float oral = _mouth.Step((.55f * noise) + (voicing * glottis))
                   + .4f * _air.Step(noise);
      float tone = voicing * glottis * (.91f + .09f * noise);
      return .72f * breath + .56f * oral + tone;
   }

   private struct Resonance
   {
      private readonly float _inputGain, _a1, _a2;
      private float _previous, _older;
      public Resonance(int rate, float center, float bandwidth)
      {
         // Pole radius shrinks as bandwidth grows; subtracting the sample from two steps back in
         // Step zeroes DC and Nyquist, which makes it a band-pass.
         float r = MathF.Exp(-MathF.PI * bandwidth / rate);
         _inputGain = 1 - r; _a1 = 2 * r * MathF.Cos(Tau * center / rate); _a2 = r * r;
         _previous = _older = 0;
      }
      public float Step(float input)
      {
         float current = _inputGain * input + _a1 * _previous - _a2 * _older;
         float output = current - _older;
         _older = _previous; _previous = current;
         return output;
      }
   }
}
