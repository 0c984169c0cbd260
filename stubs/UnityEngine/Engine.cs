// Stand-in for the Unity engine's objects, components, coroutines and player loop. Awake and
// OnEnable run on AddComponent (or when an inactive object is shown), Start on the first frame,
// Update every frame, and OnApplicationQuit after the frame in which Application.Quit is called.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        /// <summary>
        /// This finds only behaviours on active objects, and Unity's FindObjectOfType also skips
        /// inactive ones.
        /// </summary>
        public static T FindObjectOfType<T>() where T : MonoBehaviour
        {
            return PlayerLoop.Behaviours.OfType<T>().FirstOrDefault(behaviour => behaviour.gameObject.activeSelf);
        }
    }

    public class GameObject : Object
    {
        private readonly List<MonoBehaviour> components = new List<MonoBehaviour>();

        public bool activeSelf { get; private set; } = true;

        public GameObject(string name)
        {
            this.name = name;
        }

        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            T component = new T();
            component.gameObject = this;
            components.Add(component);
            PlayerLoop.Behaviours.Add(component);
            if (activeSelf)
            {
                component.Enable();
            }
            return component;
        }

        /// <summary>
        /// Each change of what is shown is one line on the screen.
        /// </summary>
        public void SetActive(bool value)
        {
            if (activeSelf == value)
            {
                return;
            }
            activeSelf = value;
            Console.WriteLine((value ? "shown: " : "hidden: ") + name);
            // Hiding sends OnDisable but leaves the behaviours' coroutines running, whereas Unity
            // stops them when the object is deactivated.
            foreach (MonoBehaviour component in components.ToArray())
            {
                if (value)
                {
                    component.Enable();
                }
                else
                {
                    component.Send("OnDisable");
                }
            }
        }
    }

    public class MonoBehaviour : Object
    {
        private bool awoken;
        internal bool started;

        public GameObject gameObject { get; internal set; }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(routine);
            PlayerLoop.Coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            routine.done = true;
        }

        internal void Enable()
        {
            if (!awoken)
            {
                awoken = true;
                Send("Awake");
            }
            Send("OnEnable");
        }

        /// <summary>
        /// Calls a message method by name, as the engine does, whatever its access. An exception is
        /// logged and the loop goes on.
        /// </summary>
        internal object Send(string message)
        {
            MethodInfo method = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            try
            {
                return method?.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
                return null;
            }
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute
    {
    }

    public abstract class YieldInstruction
    {
        internal abstract bool IsReady();
    }

    public class WaitForSeconds : YieldInstruction
    {
        private readonly double until;

        public WaitForSeconds(float seconds)
        {
            // The wait is counted in unscaled wall-clock seconds from the stopwatch, whereas
            // Unity's WaitForSeconds counts scaled game time.
            until = PlayerLoop.Clock.Elapsed.TotalSeconds + seconds;
        }

        internal override bool IsReady()
        {
            return PlayerLoop.Clock.Elapsed.TotalSeconds >= until;
        }
    }

    public class WaitUntil : YieldInstruction
    {
        private readonly Func<bool> predicate;

        public WaitUntil(Func<bool> predicate)
        {
            this.predicate = predicate;
        }

        internal override bool IsReady()
        {
            return predicate();
        }
    }

    public abstract class AsyncOperation : YieldInstruction
    {
        public abstract bool isDone { get; }

        internal override bool IsReady()
        {
            return isDone;
        }
    }

    public class Coroutine : YieldInstruction
    {
        private readonly IEnumerator routine;
        private long steppedFrame = -1;
        internal bool done;

        internal Coroutine(IEnumerator routine)
        {
            this.routine = routine;
        }

        internal override bool IsReady()
        {
            return done;
        }

        /// <summary>
        /// Runs the routine to its next yield once what it waits for is ready, at most once a frame.
        /// </summary>
        internal void Step()
        {
            // A yielded IEnumerator is not run as a nested routine here, as Unity would run it; it
            // only waits one frame.
            if (done || steppedFrame == PlayerLoop.Frame || (routine.Current is YieldInstruction wait && !wait.IsReady()))
            {
                return;
            }
            steppedFrame = PlayerLoop.Frame;
            try
            {
                done = !routine.MoveNext();
            }
            catch (Exception e)
            {
                done = true;
                Debug.LogException(e);
            }
        }
    }

    /// <summary>
    /// The host's entry to the engine: runs frames until Application.Quit, calling onFrame at the
    /// start of each for the host's input.
    /// </summary>
    public static class PlayerLoop
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        internal static readonly Stopwatch Clock = Stopwatch.StartNew();
        internal static long Frame;
        internal static bool Quitting;

        public static void Run(Action onFrame)
        {
            while (!Quitting)
            {
                double frameStart = Clock.Elapsed.TotalSeconds;
                Frame++;
                try
                {
                    onFrame();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
                foreach (MonoBehaviour behaviour in Behaviours.ToArray())
                {
                    if (!behaviour.started && behaviour.gameObject.activeSelf)
                    {
                        behaviour.started = true;
                        if (behaviour.Send("Start") is IEnumerator routine)
                        {
                            behaviour.StartCoroutine(routine);
                        }
                    }
                }
                foreach (MonoBehaviour behaviour in Behaviours.ToArray())
                {
                    if (behaviour.gameObject.activeSelf)
                    {
                        behaviour.Send("Update");
                    }
                }
                foreach (Coroutine coroutine in Coroutines.ToArray())
                {
                    coroutine.Step();
                }
                Coroutines.RemoveAll(coroutine => coroutine.done);
                Input.EndFrame();
                Thread.Sleep(15);
                Time.deltaTime = (float)(Clock.Elapsed.TotalSeconds - frameStart);
            }
            foreach (MonoBehaviour behaviour in Behaviours.ToArray())
            {
                behaviour.Send("OnApplicationQuit");
            }
            Console.WriteLine("Application quit");
        }
    }
}
