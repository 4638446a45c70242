// Stand-in for the Unity engine, the host program that loads ParseConsultas and that no registry
// serves: only the members the script calls, plus the little a host needs to build a scene by hand
// (Engine) and run its frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Component
    {
        public GameObject gameObject;

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public static void print(object message)
        {
            Console.WriteLine(message);
        }

        public void StartCoroutine(string methodName)
        {
            StartCoroutine((IEnumerator)Engine.Call(this, methodName));
        }

        public void StartCoroutine(IEnumerator routine)
        {
            Engine.Resume(this, routine);
        }

        public void SendMessage(string methodName)
        {
            bool received = false;
            foreach (Component component in gameObject.components.ToList())
            {
                MethodInfo method = Engine.Find(component, methodName);
                if (method != null)
                {
                    method.Invoke(component, null);
                    received = true;
                }
            }
            if (!received)
            {
                print("SendMessage " + methodName + " has no receiver!");
            }
        }
    }

    public class GameObject
    {
        internal static readonly List<GameObject> scene = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public string name;
        public Transform transform;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            scene.Add(this);
        }

        /// <summary>
        /// Matches any object in the scene list by name; Unity's GameObject.Find returns only
        /// active objects.
        /// </summary>
        public static GameObject Find(string name)
        {
            return scene.FirstOrDefault(gameObject => gameObject.name == name);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            components.Add(component);
            Engine.Call(component, "Awake");
            Engine.pendingStarts.Add(component);
            return component;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }
    }

    public class Transform : Component
    {
        readonly List<Transform> children = new List<Transform>();

        /// <summary>
        /// Adds this transform to the new parent's children without removing it from a former
        /// parent, whereas Unity moves it.
        /// </summary>
        public void SetParent(Transform parent)
        {
            parent.children.Add(this);
        }

        public Transform Find(string name)
        {
            return children.FirstOrDefault(child => child.gameObject.name == name);
        }
    }

    /// <summary>
    /// The host's side of the stand-in: each RunFrames step advances game time by FrameStep, calls
    /// the pending Starts, then resumes the coroutines whose wait is over.
    /// </summary>
    public static class Engine
    {
        public const float FrameStep = 0.05f;
        public static float time;
        internal static readonly List<Component> pendingStarts = new List<Component>();
        static readonly List<Tuple<MonoBehaviour, IEnumerator, float>> running = new List<Tuple<MonoBehaviour, IEnumerator, float>>();

        public static void RunFrames(int frames)
        {
            for (int frame = 0; frame < frames; frame++)
            {
                time += FrameStep;
                var waiting = running.ToList();
                running.Clear();
                var starting = pendingStarts.ToList();
                pendingStarts.Clear();
                foreach (Component component in starting)
                {
                    if (GameObject.scene.Contains(component.gameObject))
                    {
                        Call(component, "Start");
                    }
                }
                foreach (var coroutine in waiting)
                {
                    if (!GameObject.scene.Contains(coroutine.Item1.gameObject))
                    {
                        continue;
                    }
                    if (time >= coroutine.Item3)
                    {
                        Resume(coroutine.Item1, coroutine.Item2);
                    }
                    else
                    {
                        running.Add(coroutine);
                    }
                }
            }
        }

        internal static void Resume(MonoBehaviour owner, IEnumerator routine)
        {
            try
            {
                if (!routine.MoveNext())
                {
                    return;
                }
            }
            catch (Exception exception)
            {
                MonoBehaviour.print(exception);
                return;
            }
            WaitForSeconds wait = routine.Current as WaitForSeconds;
            // Anything yielded other than WaitForSeconds, WaitForEndOfFrame included, resumes on
            // the next RunFrames step, whereas Unity resumes after WaitForEndOfFrame at the end of
            // the same frame.
            running.Add(Tuple.Create(owner, routine, wait == null ? time : time + wait.seconds));
        }

        internal static MethodInfo Find(object target, string methodName)
        {
            return target.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
        }

        internal static object Call(object target, string methodName)
        {
            MethodInfo method = Find(target, methodName);
            return method == null ? null : method.Invoke(target, null);
        }
    }

    public static class PlayerPrefs
    {
        static readonly Dictionary<string, object> prefs = new Dictionary<string, object>();

        static T Get<T>(string key, T missing)
        {
            object value;
            return prefs.TryGetValue(key, out value) && value is T ? (T)value : missing;
        }

        public static void SetInt(string key, int value)
        {
            prefs[key] = value;
        }

        public static int GetInt(string key)
        {
            return Get(key, 0);
        }

        public static void SetFloat(string key, float value)
        {
            prefs[key] = value;
        }

        public static float GetFloat(string key)
        {
            return Get(key, 0f);
        }

        public static void SetString(string key, string value)
        {
            prefs[key] = value;
        }

        public static string GetString(string key)
        {
            return Get(key, "");
        }

        public static bool HasKey(string key)
        {
            return prefs.ContainsKey(key);
        }

        public static void DeleteKey(string key)
        {
            prefs.Remove(key);
        }

        public static void DeleteAll()
        {
            prefs.Clear();
        }

        // The engine writes the keys to disk here; the stand-in keeps them in memory only.
        public static void Save()
        {
        }
    }

    public static class Application
    {
        public static string loadedLevelName = "";

        // Loading a level destroys the objects of the one before; the host builds the new one.
        public static void LoadLevel(string name)
        {
            // Empties the scene at once, whereas Unity completes the load on the next frame.
            loadedLevelName = name;
            GameObject.scene.Clear();
        }
    }

    public class WaitForEndOfFrame
    {
    }

    public class WaitForSeconds
    {
        public readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public static class Random
    {
        static readonly System.Random generator = new System.Random();

        public static int Range(int min, int max)
        {
            return generator.Next(min, max);
        }
    }
}
