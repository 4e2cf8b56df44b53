// Stand-in for the engine's ParticleSystem and ParticleSystemRenderer: plain values, no particle is
// simulated. Play and Stop set isPlaying; the modules (main, shape) write through to their system.
using System;

namespace UnityEngine
{
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, RandomColor = 4 }

    public class ParticleSystem : Component
    {
        [Serializable]
        internal sealed class Values
        {
            public MinMaxGradient startColor;
            public MinMaxCurve startDelay, startLifetime = new MinMaxCurve(5f);
            public float duration = 5f;
            public SkinnedMeshRenderer skinnedMeshRenderer;
        }

        internal Values values = new Values();

        public bool isPlaying { get; private set; }
        public MainModule main => new MainModule(values);
        public ShapeModule shape => new ShapeModule(values);

        /// <summary>
        /// Unity's Play also starts child systems by default; this stub only sets isPlaying on this
        /// system.
        /// </summary>
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;

        public struct MinMaxCurve
        {
            public float constant { get; set; }
            public MinMaxCurve(float constant) { this.constant = constant; }
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Gradient gradient { get; set; }

            public MinMaxGradient(Gradient gradient) : this() { this.gradient = gradient; mode = ParticleSystemGradientMode.Gradient; }
        }

        public struct MainModule
        {
            readonly Values v;
            internal MainModule(Values v) { this.v = v; }

            public MinMaxGradient startColor { get => v.startColor; set => v.startColor = value; }
            public MinMaxCurve startDelay { get => v.startDelay; set => v.startDelay = value; }
            public MinMaxCurve startLifetime { get => v.startLifetime; set => v.startLifetime = value; }
            /// <summary>
            /// Read-only in this stub; Unity's MainModule.duration can also be set while the system
            /// is stopped.
            /// </summary>
            public float duration => v.duration;
        }

        public struct ShapeModule
        {
            readonly Values v;
            internal ShapeModule(Values v) { this.v = v; }

            public SkinnedMeshRenderer skinnedMeshRenderer { get => v.skinnedMeshRenderer; set => v.skinnedMeshRenderer = value; }
        }
    }

    public class ParticleSystemRenderer : Renderer { }
}
