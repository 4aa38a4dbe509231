// Stand-in for the engine's XR input (UnityEngine.XR): not the real devices. The host sets the
// buttons and axes a device reports, and haptic impulses sent to it are recorded.
using System.Collections.Generic;

namespace UnityEngine.XR
{
    public enum XRNode { LeftEye, RightEye, CenterEye, Head, LeftHand, RightHand }

    public struct InputFeatureUsage<T>
    {
        public InputFeatureUsage(string name) => this.name = name;
        public string name { get; }
    }

    public static class CommonUsages
    {
        public static readonly InputFeatureUsage<float> trigger = new("Trigger"), grip = new("Grip");
        public static readonly InputFeatureUsage<bool> triggerButton = new("TriggerButton"), gripButton = new("GripButton"),
            primaryButton = new("PrimaryButton"), secondaryButton = new("SecondaryButton"), primary2DAxisClick = new("Primary2DAxisClick");
        public static readonly InputFeatureUsage<Vector2> primary2DAxis = new("Primary2DAxis");
    }

    public struct HapticCapabilities
    {
        public bool supportsImpulse { get; set; }
        public uint numChannels { get; set; }
    }

    public struct InputDevice
    {
        internal XRNode Node;
        internal bool Valid;
        public bool isValid => Valid;
        public string name => Node.ToString();
        public bool TryGetFeatureValue(InputFeatureUsage<float> usage, out float value) => InputDevices.Read(Node, usage.name, out value);
        public bool TryGetFeatureValue(InputFeatureUsage<bool> usage, out bool value) => InputDevices.Read(Node, usage.name, out value);
        public bool TryGetFeatureValue(InputFeatureUsage<Vector2> usage, out Vector2 value) => InputDevices.Read(Node, usage.name, out value);
        public bool TryGetHapticCapabilities(out HapticCapabilities capabilities)
        {
            capabilities = new HapticCapabilities { supportsImpulse = Valid, numChannels = Valid ? 1u : 0u };
            return Valid;
        }
        public bool SendHapticImpulse(uint channel, float amplitude, float duration = 1f)
        {
            // The channel is ignored, and any connected node, the head included, accepts the
            // impulse; nothing reaches hardware, and the call is only appended to Impulses.
            if (!Valid) return false;
            InputDevices.Impulses.Add((Node, amplitude, duration));
            return true;
        }
    }

    public static class InputDevices
    {
        private static readonly Dictionary<(XRNode, string), object> Values = new();
        /// <summary>Nodes with a connected device; both hands by default.</summary>
        public static readonly HashSet<XRNode> Connected = new() { XRNode.LeftHand, XRNode.RightHand, XRNode.Head };
        public static readonly List<(XRNode Node, float Amplitude, float Duration)> Impulses = new();
        public static InputDevice GetDeviceAtXRNode(XRNode node) => new() { Node = node, Valid = Connected.Contains(node) };
        /// <summary>Sets what a device reports for a feature, as the host's pretend controller.</summary>
        public static void Set<T>(XRNode node, InputFeatureUsage<T> usage, T value) => Values[(node, usage.name)] = value;
        public static void Clear() => Values.Clear();
        internal static bool Read<T>(XRNode node, string usage, out T value)
        {
            if (Connected.Contains(node) && Values.TryGetValue((node, usage), out var stored) && stored is T typed) { value = typed; return true; }
            value = default;
            return false;
        }
    }
}
