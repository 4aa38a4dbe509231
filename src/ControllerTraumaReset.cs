/*
 * Holds press-edge state for a controller on one XR hand node.
 */
using Il2CppSLZ.Marrow;
using UnityEngine.XR;

namespace ImpactBlackout;

internal sealed class ControllerTraumaReset
{
   private readonly XRNode _hand;
   private InputDevice _device;
   private BaseController? _gameDevice;
   private bool _hasDevice, _armed, _pendingRelease;
   public bool Available => _hasDevice;
   public ControllerTraumaReset(XRNode hand = XRNode.RightHand) => _hand = hand;
   /// <summary>
   /// A press counts only if the previous call was released; with deferToRelease, a still, accepted
   /// press waits, a trigger cancels it, and it fires on release.
   /// </summary>
   private bool Observe(bool pressed, bool trigger, bool moving, bool deferToRelease)
   {
      bool accepted = pressed && _armed;
      _armed = !pressed;
      if (!deferToRelease) return accepted;
      _pendingRelease = !trigger && (_pendingRelease || (accepted && !moving));
      if (pressed || !_pendingRelease) return false;
      _pendingRelease = false;
      return true;
   }
   public void Reset()
   {
      _hasDevice = _armed = _pendingRelease = false;
      _device = default;
      _gameDevice = null;
   }
}
