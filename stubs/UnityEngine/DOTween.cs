// Stand-in for DOTween (DG.Tweening), the tween library the plug-in uses: a tween moves a value from where it
// starts to its end over its duration along its ease, one step each frame the stand-in engine runs.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening
{
    public delegate void TweenCallback();

    public enum Ease { Linear, InQuad, OutQuad, InOutQuad }

    public abstract class Tween
    {
        internal float duration, elapsed;
        internal Ease ease = Ease.OutQuad;
        internal TweenCallback onComplete;

        /// <summary>Sets the tweened value at this eased fraction; false when its target is gone.</summary>
        internal abstract bool Apply(float fraction);

        internal static float Evaluate(Ease ease, float t)
        {
            switch (ease)
            {
                case Ease.InQuad: return t * t;
                case Ease.OutQuad: return 1f - (1f - t) * (1f - t);
                case Ease.InOutQuad: return t < 0.5f ? 2f * t * t : 1f - (-2f * t + 2f) * (-2f * t + 2f) / 2f;
                default: return t;
            }
        }
    }

    public class Tweener : Tween
    {
        readonly Func<float, bool> setter;

        internal Tweener(float duration, Func<float, bool> setter)
        {
            this.duration = duration;
            this.setter = setter;
            DOTween.active.Add(this);
        }

        internal override bool Apply(float fraction) => setter(fraction);
    }

    public static class DOTween
    {
        internal static readonly List<Tween> active = new List<Tween>();

        /// <summary>Advances every running tween; a finished one calls its OnComplete.</summary>
        internal static void Step(float seconds)
        {
            foreach (Tween tween in active.ToArray())
            {
                tween.elapsed += seconds;
                float t = tween.duration <= 0f ? 1f : Mathf.Clamp01(tween.elapsed / tween.duration);
                bool alive = tween.Apply(Tween.Evaluate(tween.ease, t));
                if (alive && t < 1f) continue;
                active.Remove(tween);
                if (alive) tween.onComplete?.Invoke();
            }
        }
    }

    public static class ShortcutExtensions
    {
        public static Tweener DOScale(this Transform target, Vector3 endValue, float duration)
        {
            Vector3 start = target.localScale;
            return new Tweener(duration, t =>
            {
                if (target == null) return false;
                target.localScale = Vector3.LerpUnclamped(start, endValue, t);
                return true;
            });
        }
    }

    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween
        {
            t.ease = ease;
            return t;
        }

        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween
        {
            t.onComplete = action;
            return t;
        }
    }
}
