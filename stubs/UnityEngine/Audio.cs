// Stand-in for Unity's audio (AudioClip, AudioSource, AnimationCurve, Audio.AudioMixerGroup):
// clips hold their samples; nothing is heard, each play is printed with its clip, place and
// volume instead.
using System;
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    /// <summary>
    /// Logarithmic is missing here, so rolloffMode defaults to Linear, whereas Unity's
    /// AudioRolloffMode starts with Logarithmic and an AudioSource defaults to it.
    /// </summary>
    public enum AudioRolloffMode { Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff }

    /// <summary>
    /// This AnimationCurve is empty, with no keys and no Evaluate, unlike Unity's.
    /// </summary>
    public class AnimationCurve { }

    public class AudioClip : Object
    {
        float[] _data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, _data, offsetSamples * channels, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        readonly Dictionary<AudioSourceCurveType, AnimationCurve> _curves = new();
        float _until = -1f;

        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public AudioRolloffMode rolloffMode { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool isPlaying => clip != null && (loop ? _until >= 0f : Time.time < _until);

        public void Play()
        {
            if (clip == null) return;
            _until = Time.time + clip.length / Mathf.Max(0.01f, pitch);
            Heard(clip, volume);
        }

        public void Stop()
        {
            if (isPlaying) Engine.Print($"sound stopped: {clip.name} at {transform.position}");
            _until = -1f;
        }

        public void PlayOneShot(AudioClip c, float volumeScale = 1f)
        {
            if (c != null) Heard(c, volume * volumeScale);
        }

        void Heard(AudioClip c, float v) =>
            Engine.Print($"sound: {c.name} at {transform.position}, volume {v:F2}, range {maxDistance:F0} m{(loop && c == clip ? ", looping" : "")}");

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => _curves[type] = curve;
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => _curves.TryGetValue(type, out var c) ? c : new AnimationCurve();
    }
}
