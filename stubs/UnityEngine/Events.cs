// Stand-in for the engine's UnityEngine.Events: events with runtime listeners and persistent calls (a target, a
// method name and its object argument, as a scene saves them). Runtime listeners are not serialized, so a copy made
// by Instantiate starts with none and keeps the persistent calls, as in the engine.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    [Serializable]
    public class ArgumentCache
    {
        public Object m_ObjectArgument;
    }

    [Serializable]
    public class PersistentCall
    {
        public Object m_Target;
        public string m_MethodName;
        public ArgumentCache m_Arguments = new ArgumentCache();
    }

    [Serializable]
    public class PersistentCallGroup
    {
        public List<PersistentCall> m_Calls = new List<PersistentCall>();
    }

    [Serializable]
    public abstract class UnityEventBase
    {
        PersistentCallGroup m_PersistentCalls = new PersistentCallGroup();

        public int GetPersistentEventCount() => m_PersistentCalls.m_Calls.Count;
        public string GetPersistentMethodName(int index) => m_PersistentCalls.m_Calls[index].m_MethodName;
        public Object GetPersistentTarget(int index) => m_PersistentCalls.m_Calls[index].m_Target;

        /// <summary>Stand-in only: a call saved with the event, as the editor adds one.</summary>
        public void AddPersistentCall(Object target, string methodName, Object argument = null) =>
            m_PersistentCalls.m_Calls.Add(new PersistentCall { m_Target = target, m_MethodName = methodName, m_Arguments = new ArgumentCache { m_ObjectArgument = argument } });

        /// <summary>Calls each saved method on its live target, with its argument when the method takes one.</summary>
        protected void InvokePersistent()
        {
            foreach (PersistentCall call in m_PersistentCalls.m_Calls.ToArray())
            {
                if (call.m_Target == null) continue;
                foreach (MethodInfo m in call.m_Target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public))
                {
                    if (m.Name != call.m_MethodName || m.GetParameters().Length > 1) continue;
                    m.Invoke(call.m_Target, m.GetParameters().Length == 0 ? null : new object[] { call.m_Arguments.m_ObjectArgument });
                    break;
                }
            }
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        [NonSerialized] readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => calls.Add(call);
        public void RemoveListener(UnityAction call) => calls.Remove(call);
        public void RemoveAllListeners() => calls.Clear();
        public void Invoke() { InvokePersistent(); foreach (UnityAction call in calls.ToArray()) call(); }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        [NonSerialized] readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => calls.Remove(call);
        public void RemoveAllListeners() => calls.Clear();
        public void Invoke(T0 arg0) { InvokePersistent(); foreach (UnityAction<T0> call in calls.ToArray()) call(arg0); }
    }
}
