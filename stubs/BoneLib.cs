// Stand-in for BoneLib (the game's modding helper library): not the real library. The host raises
// its hooks and presses its menu elements.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    public struct LevelInfo
    {
        public string title;
        public string barcode;
        public LevelInfo(string title, string barcode) { this.title = title; this.barcode = barcode; }
    }

    public static class Hooking
    {
        public static event Action<LevelInfo> OnLevelLoading;
        public static event Action<LevelInfo> OnLevelLoaded;
        public static event Action OnLevelUnloaded;
        public static event Action<RigManager> OnPlayerResurrected;
        public static event Action<Il2CppSLZ.VRMK.Avatar> OnSwitchAvatarPostfix;
        public static void RaiseLevelLoading(LevelInfo level) => OnLevelLoading?.Invoke(level);
        public static void RaiseLevelLoaded(LevelInfo level) => OnLevelLoaded?.Invoke(level);
        public static void RaiseLevelUnloaded() => OnLevelUnloaded?.Invoke();
        public static void RaisePlayerResurrected(RigManager rig) => OnPlayerResurrected?.Invoke(rig);
        public static void RaiseSwitchAvatarPostfix(Il2CppSLZ.VRMK.Avatar avatar) => OnSwitchAvatarPostfix?.Invoke(avatar);
        public static int Subscribers => (OnLevelLoading?.GetInvocationList().Length ?? 0) + (OnLevelLoaded?.GetInvocationList().Length ?? 0)
            + (OnLevelUnloaded?.GetInvocationList().Length ?? 0) + (OnPlayerResurrected?.GetInvocationList().Length ?? 0)
            + (OnSwitchAvatarPostfix?.GetInvocationList().Length ?? 0);
    }

    public static class Player
    {
        public static RigManager RigManager { get; private set; }
        public static OpenControllerRig ControllerRig { get; private set; }
        public static PhysicsRig PhysicsRig => RigManager?.physicsRig;
        /// <summary>Reads the local player's references off a rig; the game calls it when a rig spawns.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void FindObjectReferences(RigManager manager = null)
        {
            // Only these two references are set here, while BoneLib's own Player also caches
            // further parts of the rig, such as the hands and head.
            RigManager = manager;
            ControllerRig = manager?.ControllerRig;
        }
    }
}

namespace BoneLib.BoneMenu
{
    public abstract class Element
    {
        protected Element(string name, Color color) { ElementName = name; ElementColor = color; }
        public string ElementName { get; }
        public Color ElementColor { get; }
    }

    public sealed class FunctionElement : Element
    {
        private readonly Action _callback;
        public FunctionElement(string name, Color color, Action callback) : base(name, color) => _callback = callback;
        /// <summary>What a click on the button does.</summary>
        public void OnElementSelected() => _callback?.Invoke();
    }

    /// <summary>Setting Value, as a click or code does, raises the callback.</summary>
    public sealed class BoolElement : Element
    {
        private readonly Action<bool> _callback;
        private bool _value;
        public BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color) { _value = value; _callback = callback; }
        public bool Value { get => _value; set { _value = value; _callback?.Invoke(value); } }
    }

    public sealed class FloatElement : Element
    {
        private readonly Action<float> _callback;
        private float _value;
        public FloatElement(string name, Color color, float value, float increment, float min, float max, Action<float> callback)
            : base(name, color) { _value = value; Increment = increment; MinValue = min; MaxValue = max; _callback = callback; }
        public float Increment { get; set; }
        public float MinValue { get; set; }
        public float MaxValue { get; set; }
        public float Value { get => _value; set { _value = value; _callback?.Invoke(value); } }
    }

    public sealed class Page
    {
        private static Page _root;
        private readonly List<object> _children = new();
        private Page(string name, Color color) { Name = name; Color = color; }
        /// <summary>Null until the menu exists; the host creates it.</summary>
        public static Page Root => _root;
        public static Page CreateRoot() => _root = new Page("BoneMenu", Color.white);
        public string Name { get; }
        public Color Color { get; }
        public IReadOnlyList<object> Children => _children;
        public Page CreatePage(string name, Color color) { var page = new Page(name, color); _children.Add(page); return page; }
        public void RemovePage(Page page) => _children.Remove(page);
        public FunctionElement CreateFunction(string name, Color color, Action callback) => Add(new FunctionElement(name, color, callback));
        public BoolElement CreateBool(string name, Color color, bool value, Action<bool> callback) => Add(new BoolElement(name, color, value, callback));
        public FloatElement CreateFloat(string name, Color color, float value, float increment, float min, float max, Action<float> callback)
            => Add(new FloatElement(name, color, value, increment, min, max, callback));
        private T Add<T>(T element) where T : Element { _children.Add(element); return element; }
        public IEnumerable<Page> Pages => _children.OfType<Page>();
        public IEnumerable<Element> Elements => _children.OfType<Element>();
        /// <summary>Depth-first search of this page and its subpages for an element with this name.</summary>
        public Element Find(string name) => Elements.FirstOrDefault(e => e.ElementName == name) ?? Pages.Select(p => p.Find(name)).FirstOrDefault(e => e is not null);
    }
}
