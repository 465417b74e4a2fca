// A plain stand-in for the Unity engine, which cannot run here: only the members that src/, the
// example and the tests call, so that the components build and run in a console host.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
    public class Component {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>() {
            return gameObject.GetComponent<T>();
        }
    }

    public class MonoBehaviour : Component {
    }

    public class GameObject {
        private readonly List<Component> _components = new List<Component>();

        public string name;
        public bool activeSelf { get; private set; } = true;

        public GameObject(string name) {
            this.name = name;
        }

        public T AddComponent<T>() where T : Component, new() {
            T component = new T { gameObject = this };
            _components.Add(component);
            // The engine's serializer gives every public UnityEvent field an empty event.
            foreach (FieldInfo field in typeof(T).GetFields())
                if (field.FieldType == typeof(Events.UnityEvent) && field.GetValue(component) == null)
                    field.SetValue(component, new Events.UnityEvent());
            Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() {
            return GetComponents<T>().FirstOrDefault();
        }

        public T[] GetComponents<T>() {
            return _components.OfType<T>().ToArray();
        }

        public void SetActive(bool value) {
            activeSelf = value;
        }

        /// <summary>
        /// A method name that no component defines does nothing here; by default, Unity's
        /// SendMessage logs an error when no receiver is found.
        /// </summary>
        public void SendMessage(string methodName) {
            foreach (Component component in _components.ToArray())
                Call(component, methodName);
        }

        private static void Call(Component component, string methodName) {
            MethodInfo method = component.GetType().GetMethod(methodName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            if (method != null)
                method.Invoke(component, null);
        }
    }

    public static class Debug {
        public static void Log(object message) {
            Console.WriteLine(message);
        }

        public static void LogException(Exception exception) {
            Console.Error.WriteLine(exception);
        }
    }

    public class Animation : Component {
        public string playingClip { get; private set; }

        /// <summary>
        /// This stub records any name as playing and returns nothing; Unity's Animation.Play
        /// returns false and plays nothing when no clip has that name.
        /// </summary>
        public void Play(string animation) {
            playingClip = animation;
        }
    }

    public class TextMesh : Component {
        public string text;
    }

    public enum RuntimePlatform {
        WindowsPlayer,
        OSXPlayer,
        LinuxPlayer,
    }

    public static class Application {
        public static RuntimePlatform platform {
            get {
                if (OperatingSystem.IsWindows())
                    return RuntimePlatform.WindowsPlayer;
                return OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
            }
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class AddComponentMenuAttribute : Attribute {
        public AddComponentMenuAttribute(string menuName) {
        }
    }
}

namespace UnityEngine.Events {
    public delegate void UnityAction();

    public class UnityEvent {
        private UnityAction _listeners;

        public void AddListener(UnityAction call) {
            _listeners += call;
        }

        public void Invoke() {
            _listeners?.Invoke();
        }
    }
}
