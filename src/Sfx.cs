using System;
using UnityEngine;

namespace Vault
{
    /// <summary>The vault's seven sounds, made from code so they need no bundle.</summary>
    internal static class Sfx
    {
        const int Rate = 22050;

        internal static AudioClip Clunk, Click, Chime, Klaxon, Open, Hum, Rumble;

        internal static void Build()
        {
            // Each sample is a function of time in seconds; the envelope is part of it.
            Clunk = Make("VaultClunk", 0.25f, t => (Sine(90f, t) + 0.4f * Noise(t)) * Decay(t, 18f));
            Click = Make("VaultClick", 0.06f, t => Noise(t) * Decay(t, 90f));
            Chime = Make("VaultChime", 0.9f, t => (Sine(880f, t) + 0.5f * Sine(1320f, t)) * 0.6f * Decay(t, 4f));
            Klaxon = Make("VaultKlaxon", 1.2f, t => Square(t % 0.6f < 0.3f ? 440f : 330f, t) * 0.5f * Fade(t, 1.2f));
            Open = Make("VaultOpen", 2.5f, t => (Sine(55f, t) + 0.3f * Noise(t)) * Fade(t, 2.5f));
            Hum = Make("VaultHum", 1f, t => 0.4f * Sine(60f, t) + 0.2f * Sine(120f, t));
            Rumble = Make("VaultRumble", 2f, t => 0.5f * Sine(38f, t) + 0.3f * Noise(t));
            Plugin.Log.LogInfo("sounds built: 7 clips");
        }

        static AudioClip Make(string name, float seconds, Func<float, float> wave)
        {
            int n = (int)(seconds * Rate);
            var data = new float[n];
            for (int i = 0; i < n; i++) data[i] = Mathf.Clamp(wave((float)i / Rate), -1f, 1f);
            var clip = AudioClip.Create(name, n, 1, Rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        static float Sine(float hz, float t) => Mathf.Sin(2f * Mathf.PI * hz * t);
        static float Square(float hz, float t) => Sine(hz, t) >= 0f ? 1f : -1f;
        // A fixed hash of the sample time, so the clips come out the same every time.
        static float Noise(float t) => (float)(Math.Sin(t * 12.9898 * Rate) * 43758.5453 % 1.0);
        static float Decay(float t, float rate) => Mathf.Exp(-rate * t);
        static float Fade(float t, float length) => Mathf.Min(1f, Mathf.Min(t * 20f, (length - t) * 20f));

        /// <summary>Plays a clip once at a point, heard within range.</summary>
        internal static void At(AudioClip clip, Vector3 at, float range, float volume)
        {
            if (clip == null) return;
            var go = new GameObject("Vault.Sfx " + clip.name);
            go.transform.position = at;
            Source(go, range, 1f).PlayOneShot(clip, volume);
            UnityEngine.Object.Destroy(go, clip.length + 0.1f);
        }

        /// <summary>A 3D source on go that fades out linearly to range.</summary>
        internal static AudioSource Source(GameObject go, float range, float volume)
        {
            var s = go.AddComponent<AudioSource>();
            s.playOnAwake = false;
            s.spatialBlend = 1f;
            s.rolloffMode = AudioRolloffMode.Linear;
            s.minDistance = 1f;
            s.maxDistance = range;
            s.volume = volume;
            s.outputAudioMixerGroup = Registry.Mixer;
            return s;
        }
    }
}
