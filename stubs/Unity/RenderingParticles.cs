// Stand-in for Unity's particle systems (UnityEngine): a system counts the particles emitted into it, each
// living for its start lifetime; nothing is simulated or drawn.
using System;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear,
        StopEmitting
    }

    public enum ParticleSystemSimulationSpace
    {
        Local,
        World
    }

    public partial class ParticleSystem : Component
    {
        /// <summary>Times (Time.time) at which the live particles die; replaced, never changed in place.</summary>
        private float[] m_Deaths = Array.Empty<float>();

        private bool m_Loop = true;
        private bool m_PlayOnAwake = true;
        private ParticleSystemSimulationSpace m_SimulationSpace;
        private int m_MaxParticles = 1000;
        private MinMaxCurve m_GravityModifier;
        private bool m_Emission = true;
        private bool m_Shape = true;
        private bool m_SubEmitters;
        private bool m_Collision;

        /// <summary>The particles still alive now.</summary>
        public int particleCount
        {
            get
            {
                int alive = 0;
                foreach (float death in m_Deaths)
                {
                    if (death > Time.time)
                    {
                        alive++;
                    }
                }
                return alive;
            }
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public SubEmittersModule subEmitters => new SubEmittersModule(this);
        public CollisionModule collision => new CollisionModule(this);

        /// <summary>Nothing is simulated: particles come only from Emit.</summary>
        public void Play(bool withChildren = true)
        {
        }

        /// <summary>Clears the live particles when asked to.</summary>
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
            {
                m_Deaths = Array.Empty<float>();
            }
        }

        /// <summary>Adds count particles with the parameters' lifetime, up to maxParticles alive.</summary>
        public void Emit(EmitParams emitParams, int count)
        {
            float now = Time.time;
            var alive = new System.Collections.Generic.List<float>();
            foreach (float death in m_Deaths)
            {
                if (death > now)
                {
                    alive.Add(death);
                }
            }
            for (int i = 0; i < count && alive.Count < m_MaxParticles; i++)
            {
                // Only startLifetime is read from the parameters: position, velocity, size, colour
                // and rotation are ignored. If startLifetime is left at 0, the death time equals
                // now, and because every check needs death > Time.time, that particle counts as
                // dead at once. In Unity, an unset lifetime in EmitParams falls back to the
                // system's own start lifetime.
                alive.Add(now + emitParams.startLifetime);
            }
            m_Deaths = alive.ToArray();
        }

        /// <summary>A value or curve; here only the constant.</summary>
        public partial struct MinMaxCurve
        {
            public MinMaxCurve(float constant)
            {
                this.constant = constant;
            }

            /// <summary>
            /// Only this constant is kept, so a gravity modifier is never a curve or a range here,
            /// unlike Unity's MinMaxCurve.
            /// </summary>
            public float constant;

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public partial struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public float startLifetime { get; set; }
            public Color startColor { get; set; }
            public float rotation { get; set; }
        }

        public partial struct MainModule
        {
            private readonly ParticleSystem m_System;

            internal MainModule(ParticleSystem system)
            {
                m_System = system;
            }

            public bool loop
            {
                get => m_System.m_Loop;
                set => m_System.m_Loop = value;
            }

            public bool playOnAwake
            {
                get => m_System.m_PlayOnAwake;
                set => m_System.m_PlayOnAwake = value;
            }

            public ParticleSystemSimulationSpace simulationSpace
            {
                get => m_System.m_SimulationSpace;
                set => m_System.m_SimulationSpace = value;
            }

            public int maxParticles
            {
                get => m_System.m_MaxParticles;
                set => m_System.m_MaxParticles = value;
            }

            public MinMaxCurve gravityModifier
            {
                get => m_System.m_GravityModifier;
                set => m_System.m_GravityModifier = value;
            }
        }

        public partial struct EmissionModule
        {
            private readonly ParticleSystem m_System;

            internal EmissionModule(ParticleSystem system)
            {
                m_System = system;
            }

            public bool enabled
            {
                get => m_System.m_Emission;
                set => m_System.m_Emission = value;
            }
        }

        public partial struct ShapeModule
        {
            private readonly ParticleSystem m_System;

            internal ShapeModule(ParticleSystem system)
            {
                m_System = system;
            }

            public bool enabled
            {
                get => m_System.m_Shape;
                set => m_System.m_Shape = value;
            }
        }

        public partial struct SubEmittersModule
        {
            private readonly ParticleSystem m_System;

            internal SubEmittersModule(ParticleSystem system)
            {
                m_System = system;
            }

            public bool enabled
            {
                get => m_System.m_SubEmitters;
                set => m_System.m_SubEmitters = value;
            }
        }

        public partial struct CollisionModule
        {
            private readonly ParticleSystem m_System;

            internal CollisionModule(ParticleSystem system)
            {
                m_System = system;
            }

            public bool enabled
            {
                get => m_System.m_Collision;
                set => m_System.m_Collision = value;
            }
        }
    }
}
