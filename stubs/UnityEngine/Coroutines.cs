// Stand-in for the engine's coroutines: a behaviour runs an enumerator a step a frame (after Update, or at the
// end of the frame), nested enumerators first; it waits for seconds or for another coroutine. Stopping one, or
// disabling or destroying its behaviour, ends it and runs its finally blocks.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        static readonly List<Coroutine> running = new List<Coroutine>();
        readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        object waitingFor;
        float resumeAt;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            running.Add(c);
            c.Advance();
            return c;
        }

        /// <summary>Runs the step of every coroutine that is due: the frame's (after Update) or the end of the frame's.</summary>
        internal static void Step(bool endOfFrame)
        {
            foreach (Coroutine c in running.ToArray())
            {
                if (c.done) continue;
                if (!c.owner || !c.owner.isActiveAndEnabled) { c.Stop(); continue; }
                if (c.IsDue(endOfFrame)) c.Advance();
            }
            running.RemoveAll(c => c.done);
        }

        bool IsDue(bool endOfFrame)
        {
            switch (waitingFor)
            {
                case WaitForEndOfFrame _: return endOfFrame;
                case Coroutine other: return !endOfFrame && other.done;
                case WaitForSeconds _: return !endOfFrame && Time.time >= resumeAt;
                default: return !endOfFrame;
            }
        }

        void Advance()
        {
            waitingFor = null;
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                if (!top.MoveNext())
                {
                    stack.Pop();
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested) { stack.Push(nested); continue; }
                waitingFor = current;
                if (current is WaitForSeconds w) resumeAt = Time.time + w.seconds;
                return;
            }
            done = true;
        }

        internal void Stop()
        {
            if (done) return;
            done = true;
            while (stack.Count > 0) (stack.Pop() as IDisposable)?.Dispose();
        }
    }

    public partial class MonoBehaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Coroutine.Start(this, routine);
        public void StopCoroutine(Coroutine routine) => routine?.Stop();

        /// <summary>Calls the behaviour's method of that name after the delay.</summary>
        public void Invoke(string methodName, float time) => StartCoroutine(InvokeLater(methodName, time));

        IEnumerator InvokeLater(string methodName, float time)
        {
            yield return new WaitForSeconds(time);
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
        }
    }
}
