// Stand-in for the Unity engine (a plain host stand-in, not the engine): only the members that
// src/ and its host call. Components are plain objects; the host drives their messages.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class MonoBehaviour : Component
    {
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            // As the engine does: the new component awakes and is enabled at once.
            var component = new T { gameObject = this, name = name };
            components.Add(component);
            Call(component, "Awake");
            Call(component, "OnEnable");
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            return components.Find(component => component is T) as T;
        }

        public void SendMessage(string methodName)
        {
            foreach (var component in components.ToArray())
            {
                Call(component, methodName);
            }
        }

        private static void Call(Component component, string methodName)
        {
            component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(component, null);
        }
    }

    public static class Time
    {
        // One frame at 60 frames a second.
        public static float deltaTime { get; set; } = 1f / 60f;
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x; this.y = y; this.width = width; this.height = height;
        }
    }

    public static class GUI
    {
        // The renderer's stand-in: a label is written to the console, so the overlay can be read.
        public static void Label(Rect position, string text)
        {
            Console.WriteLine(text);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        private static Scene activeScene;

        public static event Action<Scene, Scene> activeSceneChanged;

        // The host's way to change the active scene; the change is announced as the engine does.
        public static void LoadScene(string sceneName)
        {
            var previous = activeScene;
            activeScene = new Scene { name = sceneName };
            activeSceneChanged?.Invoke(previous, activeScene);
        }
    }
}

namespace UnityEngine.Networking
{
    // Exists only so that src/'s `using UnityEngine.Networking` resolves; nothing uses it.
    public static class NetworkingPlaceholder
    {
    }
}
