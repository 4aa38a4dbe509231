/*
 * Decides frame by frame whether a collapsed ragdoll stays held or is released.
 */
namespace ImpactBlackout;

internal sealed class ManualRagdollRecovery
{
   private bool _requested, _released;
   private float _stable, _supported, _missingInput;
   public bool WaitingForInput(bool manual, bool buttonAvailable) => manual && buttonAvailable && !_requested;
   /// <summary>
   /// In manual mode it holds until Request unless the button is missing for 3 s; it releases after
   /// .25 s of supported low motion or 1.5 s of low motion, then stays released until Reset or a
   /// timed collapse.
   /// </summary>
   public bool Hold(bool timedCollapse, bool manual, bool buttonAvailable, bool lowMotion, bool supported, float dt)
   {
      if (timedCollapse) { _released = false; _stable = _supported = _missingInput = 0; return true; }
      if (_released) return false;
      if (!(dt > 0f) || !float.IsFinite(dt)) return true;
      _missingInput = buttonAvailable ? 0f : _missingInput + dt;
      if (manual && !_requested && _missingInput < 3f) return true;
      _stable = lowMotion ? _stable + dt : 0f;
      _supported = lowMotion && supported ? _supported + dt : 0f;
      _released = _supported >= .25f || _stable >= 1.5f;
      return !_released;
   }
   public bool Request()
   {
      if (_requested || _released) return false;
      return _requested = true;
   }
   public void Reset() { _requested = _released = false; _stable = _supported = _missingInput = 0; }
}
