// Stand-in only: the engine's player loop. It keeps the live objects, sends the lifecycle messages
// (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy; a Start that returns an enumerator runs as a
// coroutine) and destroys at the end of a frame.
// The example host and the tests run frames through Engine.Step.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class Engine
    {
        static readonly List<Object> live = new List<Object>();
        static readonly List<(Object target, float at)> pendingDestroy = new List<(Object, float)>();
        static readonly HashSet<Object> keptAcrossScenes = new HashSet<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        static readonly MainThreadContext mainThread = new MainThreadContext();

        internal static IEnumerable<Object> Live => live.Where(o => !o.destroyed).ToArray();
        internal static void Register(Object o) => live.Add(o);

        /// <summary>Runs one frame of the given length: Start for new behaviours, then one FixedUpdate and Update, what awaits posted,
        /// the tweens and LateUpdate, then the destroys that are due.</summary>
        public static void Step(float seconds = 1f / 60f)
        {
            SynchronizationContext.SetSynchronizationContext(mainThread);
            Time.deltaTime = seconds;
            Time.time += seconds;
            Behaviour[] running = Running();
            foreach (Behaviour b in running)
                if (!b.started && b.isActiveAndEnabled) { b.started = true; Send(b, "Start"); }
            // Exactly one FixedUpdate runs each frame here, whatever the frame's length; Unity
            // runs it zero or more times a frame to keep pace with its fixed timestep.
            foreach (Behaviour b in running) if (b.started && b.isActiveAndEnabled) Send(b, "FixedUpdate");
            foreach (Behaviour b in running) if (b.started && b.isActiveAndEnabled) Send(b, "Update");
            mainThread.Run();
            Coroutine.Step(false);
            DG.Tweening.DOTween.Step(seconds);
            foreach (Behaviour b in running) if (b.started && b.isActiveAndEnabled) Send(b, "LateUpdate");
            Coroutine.Step(true);
            foreach (var due in pendingDestroy.Where(p => p.at <= Time.time).ToArray())
            {
                pendingDestroy.Remove(due);
                if (due.target) DestroyNow(due.target);
            }
        }

        /// <summary>The thread that runs the frames has the engine's synchronization context: what an await there posts runs
        /// in a later frame, after Update, on that thread.</summary>
        sealed class MainThreadContext : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback call, object state)> posted = new ConcurrentQueue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state) => posted.Enqueue((d, state));

            internal void Run()
            {
                for (int n = posted.Count; n > 0 && posted.TryDequeue(out var p); n--) p.call(p.state);
            }
        }

        /// <summary>Runs frames until the given time has passed.</summary>
        public static void Run(float seconds, float frame = 1f / 60f)
        {
            for (float t = 0f; t < seconds; t += frame) Step(frame);
        }

        /// <summary>The physics finds the other collider inside the trigger: the behaviours of the trigger's object get OnTriggerEnter(other).</summary>
        public static void TriggerEnter(Collider trigger, Collider other)
        {
            // Only the trigger's own behaviours are told here; Unity also sends OnTriggerEnter to
            // the other collider's object, passing it the trigger's collider.
            foreach (MonoBehaviour b in trigger.GetComponents<MonoBehaviour>())
                b.GetType().GetMethod("OnTriggerEnter", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(Collider) }, null)?.Invoke(b, new object[] { other });
        }

        /// <summary>Marks a made object as a loaded asset (a prefab): outside the scene, with no lifecycle.</summary>
        public static GameObject MarkAsset(GameObject g)
        {
            g.isAsset = true;
            return g;
        }

        static Behaviour[] Running() => Live.OfType<MonoBehaviour>().Where(b => b.isActiveAndEnabled)
            .OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0).ToArray();

        internal static bool InScene(Object o, bool includeInactive)
        {
            GameObject g = o as GameObject ?? (o as Component)?.gameObject;
            if (g is null) return true;
            if (g.transform.root.gameObject.isAsset) return false;
            return includeInactive || (o is Behaviour b ? b.isActiveAndEnabled : g.activeInHierarchy);
        }

        internal static void KeepAcrossScenes(Object o) => keptAcrossScenes.Add(o is Component c ? c.gameObject : o);

        internal static void Send(Object target, string message)
        {
            var key = (target.GetType(), message);
            if (!messages.TryGetValue(key, out MethodInfo m))
            {
                for (Type t = target.GetType(); m is null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = m;
            }
            if (m is null) return;
            try { if (m.Invoke(target, null) is System.Collections.IEnumerator routine && target is MonoBehaviour b) b.StartCoroutine(routine); }
            catch (TargetInvocationException e) { Debug.LogError($"{target.GetType().Name}.{message}: {e.InnerException}"); }
        }

        internal static void Wake(Component c)
        {
            if (!c.awoken) { c.awoken = true; Send(c, "Awake"); }
            if (c is Behaviour b && b.enabled && !c.onEnableSent && !c.destroyed && c.gameObject.activeInHierarchy)
            {
                c.onEnableSent = true;
                Send(c, "OnEnable");
            }
        }

        static void Sleep(Component c)
        {
            if (!c.onEnableSent) return;
            c.onEnableSent = false;
            Send(c, "OnDisable");
        }

        internal static void ActiveChanged(GameObject g, bool wasActive)
        {
            bool now = g.activeInHierarchy;
            if (wasActive == now) return;
            foreach (GameObject o in g.SelfAndDescendants(true).ToArray())
                foreach (Component c in o.Live.ToArray())
                    if (now && o.activeInHierarchy) Wake(c);
                    else if (!now) Sleep(c);
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (b.gameObject is null || !b.gameObject.activeInHierarchy) return;
            if (b.enabled) Wake(b); else Sleep(b);
        }

        internal static void ScheduleDestroy(Object o, float delay) => pendingDestroy.Add((o, Time.time + Math.Max(0f, delay)));

        internal static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            switch (o)
            {
                case GameObject g:
                    foreach (Transform child in g.transform.children.ToArray()) DestroyNow(child.gameObject);
                    foreach (Component c in g.Live.Reverse().ToArray()) Retire(c);
                    g.transform.parentTransform?.children.Remove(g.transform);
                    g.transform.parentTransform = null;
                    break;
                case Transform t:
                    DestroyNow(t.gameObject);
                    return;
                case Component c:
                    Retire(c);
                    c.gameObject.components.Remove(c);
                    break;
                case ScriptableObject so:
                    Send(so, "OnDisable");
                    Send(so, "OnDestroy");
                    break;
            }
            o.destroyed = true;
            live.Remove(o);
            keptAcrossScenes.Remove(o);
        }

        static void Retire(Component c)
        {
            Sleep(c);
            if (c.awoken) Send(c, "OnDestroy");
            c.destroyed = true;
            live.Remove(c);
        }
    }
}
