// Stand-in for Unity's audio (UnityEngine, UnityEngine.Audio): clips and sources keep their fields; Play
// records what played in StandIn.AudioWorld.Played; nothing is heard.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Custom = 2
    }

    public enum AudioSourceCurveType
    {
        CustomRolloff
    }

    /// <summary>
    /// A curve (AudioSource's custom curves, and the game's animated values). Nothing here gives
    /// one keys, and a curve without keys is 0 everywhere.
    /// </summary>
    public partial class AnimationCurve
    {
        public float Evaluate(float time) => 0f;
    }

    public partial class AudioClip : Object
    {
        private AudioClip()
        {
        }

        public int samples { get; private set; }
        public int frequency { get; private set; }

        /// <summary>Seconds: samples over frequency.</summary>
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, frequency = frequency };
        }
    }

    public partial class AudioSource : Behaviour
    {
        private AnimationCurve[] m_Curves = new AnimationCurve[1];
        private float m_StartedAt;
        private bool m_Playing;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;

        /// <summary>From Play until the clip has run through once, or for good when looping.</summary>
        public bool isPlaying
        {
            get
            {
                if (!m_Playing || clip == null)
                {
                    return false;
                }
                if (!loop && (Time.time - m_StartedAt) * Mathf.Abs(pitch) >= LengthOrZero)
                {
                    m_Playing = false;
                }
                return m_Playing;
            }
        }

        private float LengthOrZero => clip != null ? clip.length : 0f;

        public void Play()
        {
            m_Playing = true;
            m_StartedAt = Time.time;
            StandIn.AudioWorld.Record(this);
        }

        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => m_Curves[(int)type];

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve)
        {
            var curves = (AnimationCurve[])m_Curves.Clone();
            curves[(int)type] = curve;
            m_Curves = curves;
        }
    }
}

namespace UnityEngine.Audio
{
    public partial class AudioMixerGroup : Object
    {
    }
}

namespace StandIn
{
    /// <summary>One Play: the clip, the volume it played at and where.</summary>
    public sealed class PlayedSound
    {
        public PlayedSound(AudioClip clip, float volume, Vector3 position)
        {
            Clip = clip;
            Volume = volume;
            Position = position;
        }

        public AudioClip Clip { get; }
        public float Volume { get; }
        public Vector3 Position { get; }

        public override string ToString() => $"{(Clip != null ? Clip.name : "(no clip)")} at {Position} vol {Volume}";
    }

    public static class AudioWorld
    {
        /// <summary>Everything played since the last Reset, in order.</summary>
        public static List<PlayedSound> Played { get; } = new List<PlayedSound>();

        public static void Reset()
        {
            Played.Clear();
        }

        internal static void Record(AudioSource source)
        {
            Played.Add(new PlayedSound(source.clip, source.volume, source.transform.position));
        }
    }
}
