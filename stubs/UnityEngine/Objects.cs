// Stand-in for the Unity engine's object model (UnityEngine.CoreModule): objects that read as
// null once destroyed, game objects with components and active state, the transform hierarchy,
// behaviours, animators and cameras. Objects are plain managed data; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public class Object : Il2CppSystem.Object
    {
        private static int nextId;
        internal static readonly List<Object> Live = new();
        private readonly int id = --nextId;
        private string objectName = "";
        internal bool Destroyed;

        public Object() { Live.Add(this); }

        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        private static bool Missing(Object o) => o is null || o.Destroyed;
        public static implicit operator bool(Object o) => !Missing(o);
        public static bool operator ==(Object a, Object b) => Missing(a) || Missing(b) ? Missing(a) && Missing(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && Missing(this);
        public override int GetHashCode() => id;

        /// <summary>Destroys at once: the object reads as null from here on.</summary>
        public static void Destroy(Object obj)
        {
            // Unity defers destruction to the end of the current frame, so OnDestroy runs later
            // and the object compares non-null until then. Here both happen within this call.
            if (Missing(obj)) return;
            obj.OnDestroyObject();
            obj.Destroyed = true;
            Live.Remove(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            // Only this GameObject's own scene changes, so its children still report the active
            // scene; Unity moves the whole hierarchy and works only on root objects.
            if (go) go.Scene = Scene.DontDestroyOnLoad;
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            var copy = (T)original.Clone();
            copy.name = original.name + "(Clone)";
            copy.hideFlags = original.hideFlags;
            return copy;
        }

        public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object =>
            new Il2CppReferenceArray<T>(Live.OfType<T>().Where(o => o is not Component c || c.gameObject.activeInHierarchy).ToArray());

        /// <summary>
        /// Only types that override this can be instantiated, so Instantiate of a GameObject or a
        /// component throws here, where Unity copies the whole hierarchy.
        /// </summary>
        internal virtual Object Clone() => throw new NotSupportedException("Instantiate of " + GetType().Name);
        internal virtual void OnDestroyObject() { }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        private bool active = true;
        internal Scene Scene = Scene.Active;

        public GameObject(string name)
        {
            this.name = name;
            Add(new Transform());
        }

        public Transform transform => (Transform)Components[0];
        /// <summary>
        /// Any int is kept, whereas Unity accepts only 0 to 31 and logs an error for other values.
        /// </summary>
        public int layer { get; set; }
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes; no OnEnable or OnDisable is sent to the object's behaviours,
        /// unlike Unity.
        /// </summary>
        public void SetActive(bool value) => active = value;
        public Scene scene => Scene;

        /// <summary>
        /// Managed behaviours that Il2CppInterop does not know must be registered first, as in the
        /// game; the IntPtr constructor is the one injected types use.
        /// </summary>
        public T AddComponent<T>() where T : Component
        {
            var type = typeof(T);
            var pointer = type.GetConstructor(new[] { typeof(IntPtr) });
            if (pointer != null && type.Assembly != typeof(Object).Assembly &&
                !Il2CppInterop.Runtime.Injection.ClassInjector.IsTypeRegisteredInIl2Cpp(type))
                throw new InvalidOperationException(type + " is not registered in Il2Cpp");
            // The IntPtr constructor is handed IntPtr.Zero, and nothing here calls Awake or
            // OnEnable, where Unity runs both before AddComponent returns.
            var component = pointer != null ? (T)pointer.Invoke(new object[] { IntPtr.Zero }) : Activator.CreateInstance<T>();
            Add(component);
            return component;
        }

        private void Add(Component component)
        {
            component.Attached = this;
            Components.Add(component);
        }

        public T GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault();

        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false) where T : Component
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return new Il2CppReferenceArray<T>(found.ToArray());
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) where T : Component =>
            GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        private static void Collect<T>(Transform node, bool includeInactive, List<T> found) where T : Component
        {
            if (!includeInactive && !node.gameObject.activeInHierarchy) return;
            found.AddRange(node.gameObject.Components.OfType<T>());
            foreach (var child in node.Children.ToArray()) Collect(child, includeInactive, found);
        }

        internal override void OnDestroyObject()
        {
            foreach (var child in transform.Children.ToArray()) Destroy(child.gameObject);
            foreach (var component in Components.ToArray())
            {
                if (component is Behaviour behaviour) EngineLoop.Call(behaviour, "OnDestroy");
                component.Destroyed = true;
                Live.Remove(component);
            }
            transform.SetParent(null, false);
        }
    }

    public class Component : Object
    {
        internal GameObject Attached;
        public GameObject gameObject => Attached;
        public Transform transform => Attached.transform;
        public override string name { get => Attached != null ? Attached.name : base.name; set { if (Attached != null) Attached.name = value; else base.name = value; } }
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false) where T : Component => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : Component => gameObject.GetComponentInChildren<T>(includeInactive);

        internal override void OnDestroyObject()
        {
            if (this is Transform) throw new InvalidOperationException("Destroying the transform component is not permitted.");
            if (this is Behaviour behaviour) EngineLoop.Call(behaviour, "OnDestroy");
            Attached?.Components.Remove(this);
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> Children = new();
        private Transform parentTransform;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => parentTransform; set => SetParent(value, true); }

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 worldPosition = position, worldScale = lossyScale;
            Quaternion worldRotation = rotation;
            parentTransform?.Children.Remove(this);
            parentTransform = newParent;
            newParent?.Children.Add(this);
            if (!worldPositionStays) return;
            position = worldPosition;
            rotation = worldRotation;
            Vector3 parentScale = newParent != null ? newParent.lossyScale : Vector3.one;
            localScale = new Vector3(worldScale.x / parentScale.x, worldScale.y / parentScale.y, worldScale.z / parentScale.z);
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parentTransform != null ? parentTransform.localToWorldMatrix * local : local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => parentTransform != null ? parentTransform.localToWorldMatrix.MultiplyPoint3x4(localPosition) : localPosition;
            set => localPosition = parentTransform != null ? parentTransform.worldToLocalMatrix.MultiplyPoint3x4(value) : value;
        }

        public Quaternion rotation
        {
            get => parentTransform != null ? (parentTransform.rotation * localRotation).Normalized() : localRotation;
            set => localRotation = parentTransform != null ? (Quaternion.Inverse(parentTransform.rotation) * value).Normalized() : value.Normalized();
        }

        /// <summary>Per-axis product of the local scales, exact while no parent mixes axes.</summary>
        public Vector3 lossyScale => parentTransform != null ? Vector3.Scale(parentTransform.lossyScale, localScale) : localScale;

        public void SetPositionAndRotation(Vector3 worldPosition, Quaternion worldRotation)
        {
            position = worldPosition;
            rotation = worldRotation;
        }

        public Vector3 InverseTransformPoint(Vector3 point) => worldToLocalMatrix.MultiplyPoint3x4(point);
        public Vector3 TransformVector(Vector3 vector) => localToWorldMatrix.MultiplyVector(vector);
        public Vector3 InverseTransformVector(Vector3 vector) => worldToLocalMatrix.MultiplyVector(vector);

        public bool IsChildOf(Transform other)
        {
            for (var t = this; t != null; t = t.parentTransform) if (t == other) return true;
            return false;
        }

        /// <summary>
        /// Matches only a direct child by exact name, whereas Unity's Transform.Find also follows
        /// slash-separated paths down the hierarchy.
        /// </summary>
        public Transform Find(string childName) => Children.FirstOrDefault(c => c.name == childName);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting this sends no OnEnable or OnDisable, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        /// <summary>
        /// The pointer is ignored here, where Il2CppInterop binds the managed wrapper to the native
        /// object it points at.
        /// </summary>
        public MonoBehaviour(IntPtr pointer) { }
    }

    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw,
        LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal, LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
        LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal, LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
        LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
        RightThumbProximal, RightThumbIntermediate, RightThumbDistal, RightIndexProximal, RightIndexIntermediate, RightIndexDistal,
        RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal, RightRingProximal, RightRingIntermediate, RightRingDistal,
        RightLittleProximal, RightLittleIntermediate, RightLittleDistal,
        UpperChest, LastBone
    }

    /// <summary>The humanoid avatar is read off the hierarchy: a bone is the child named like its HumanBodyBones member.</summary>
    public sealed class Animator : Behaviour
    {
        public bool isHuman => GetBoneTransform(HumanBodyBones.Hips) != null;

        public Transform GetBoneTransform(HumanBodyBones bone)
        {
            if (bone < 0 || bone >= HumanBodyBones.LastBone) throw new IndexOutOfRangeException("Invalid human bone " + bone);
            string wanted = bone.ToString();
            return GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == wanted);
        }
    }

    public enum RenderingPath { UsePlayerSettings = -1, VertexLit, Forward, DeferredLighting, DeferredShading }

    public sealed class Camera : Behaviour
    {
        public int cullingMask { get; set; } = -1;
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        /// <summary>
        /// UsePlayerSettings always resolves to DeferredShading here, where Unity reads the
        /// project's graphics settings.
        /// </summary>
        public RenderingPath actualRenderingPath => renderingPath == RenderingPath.UsePlayerSettings ? RenderingPath.DeferredShading : renderingPath;
        public static Il2CppReferenceArray<Camera> allCameras => Live.OfType<Camera>().Where(c => c.isActiveAndEnabled).ToArray();
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, inactive and asset objects included.</summary>
        public static Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Il2CppSystem.Type type) =>
            Object.Live.Where(o => type.Managed.IsInstanceOfType(o)).ToArray();
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        private readonly int handle;
        private Scene(int handle, string name) { this.handle = handle; this.name = name; }
        public string name { get; }
        public bool IsValid() => handle != 0;
        internal static readonly Scene Active = new(1, "Level"), DontDestroyOnLoad = new(2, "DontDestroyOnLoad");
    }
}
