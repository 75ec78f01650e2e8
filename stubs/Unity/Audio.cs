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

    /// <summary>A key of an AnimationCurve: a value at a time, with the slopes in and out.</summary>
    public partial struct Keyframe
    {
        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
        }

        public float time { get; set; }
        public float value { get; set; }
        public float inTangent { get; set; }
        public float outTangent { get; set; }
    }

    /// <summary>
    /// A curve through keys (AudioSource's custom curves, and the game's animated values): between
    /// two keys a cubic Hermite segment through their values and tangents; clamped outside.
    /// </summary>
    public partial class AnimationCurve
    {
        private Keyframe[] m_Keys;

        /// <summary>A curve through a sorted copy of the keys.</summary>
        public AnimationCurve(params Keyframe[] keys)
        {
            m_Keys = keys != null ? (Keyframe[])keys.Clone() : new Keyframe[0];
            System.Array.Sort(m_Keys, (a, b) => a.time.CompareTo(b.time));
        }

        public float Evaluate(float time)
        {
            if (m_Keys.Length == 0)
            {
                return 0f;
            }
            if (time <= m_Keys[0].time)
            {
                return m_Keys[0].value;
            }
            Keyframe last = m_Keys[m_Keys.Length - 1];
            if (time >= last.time)
            {
                return last.value;
            }
            int i = 1;
            while (m_Keys[i].time < time)
            {
                i++;
            }
            Keyframe a = m_Keys[i - 1];
            Keyframe b = m_Keys[i];
            float span = b.time - a.time;
            if (span <= 0f)
            {
                return b.value;
            }
            float s = (time - a.time) / span;
            float s2 = s * s;
            float s3 = s2 * s;
            return (2f * s3 - 3f * s2 + 1f) * a.value + (s3 - 2f * s2 + s) * span * a.outTangent
                + (-2f * s3 + 3f * s2) * b.value + (s3 - s2) * span * b.inTangent;
        }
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
