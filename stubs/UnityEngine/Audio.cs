// Stand-in for the Unity engine API (not Unity): headless audio. Clips hold real samples, sources keep their state and
// play over the clip's length as frames go by; nothing is heard, and the capture (AudioRenderer) mixes the playing sources'
// samples at their volume and pitch (no 3D panning or attenuation) on the unscaled clock.
using System;
using System.Collections.Generic;
using System.Text;
using Unity.Collections;

namespace UnityEngine
{
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    /// <summary>
    /// Only mono and stereo exist in this stub, while Unity's enum also has Quad, Surround,
    /// Mode5point1, Mode7point1 and Prologic.
    /// </summary>
    public enum AudioSpeakerMode { Mono = 1, Stereo = 2 }

    public sealed class AudioClip : Object
    {
        float[] data;
        int channels, frequency;

        public int samples => data.Length / channels;
        /// <summary>
        /// Always Loaded in this stub, whereas Unity reports the clip's real load state, such as
        /// Unloaded before its audio data has been loaded.
        /// </summary>
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;
        internal float length => (float)samples / frequency;
        // The clip's sample in the given output channel, seconds into it (nearest sample; 0 past its end unless looped).
        internal float Sample(double seconds, int channel, bool loop)
        {
            long at = (long)Math.Floor(seconds * frequency);
            if (at < 0 || samples == 0 || !loop && at >= samples) return 0f;
            return data[(int)(at % samples) * channels + Math.Min(channel, channels - 1)];
        }

        /// <summary>
        /// The stream argument is ignored here, so every clip keeps all its samples in memory; in
        /// Unity, passing true creates a streaming clip.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, data = new float[lengthSamples * channels], channels = channels, frequency = frequency };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            int at = offsetSamples * channels;
            Array.Copy(data, 0, this.data, at, Math.Min(data.Length, this.data.Length - at));
            return true;
        }

        // A PCM (8/16/24/32-bit integer or 32-bit float) WAV file, as Resources.Load<AudioClip> reads it.
        internal static AudioClip FromWav(string name, byte[] d)
        {
            if (d.Length < 12 || Encoding.ASCII.GetString(d, 0, 4) != "RIFF" || Encoding.ASCII.GetString(d, 8, 4) != "WAVE") return null;
            int format = 0, channels = 0, rate = 0, bits = 0;
            for (int p = 12; p + 8 <= d.Length;)
            {
                string id = Encoding.ASCII.GetString(d, p, 4);
                int size = BitConverter.ToInt32(d, p + 4);
                p += 8;
                if (id == "fmt ")
                {
                    format = BitConverter.ToUInt16(d, p); channels = BitConverter.ToUInt16(d, p + 2);
                    rate = BitConverter.ToInt32(d, p + 4); bits = BitConverter.ToUInt16(d, p + 14);
                    if (format == 0xFFFE) format = BitConverter.ToUInt16(d, p + 24);
                }
                else if (id == "data" && channels > 0 && bits % 8 == 0)
                {
                    int step = bits / 8, n = Math.Min(size, d.Length - p) / step;
                    float[] s = new float[n - n % channels];
                    for (int i = 0; i < s.Length; i++)
                    {
                        int o = p + i * step;
                        s[i] = format == 3 && bits == 32 ? BitConverter.ToSingle(d, o)
                            : bits == 8 ? (d[o] - 128) / 128f
                            : bits == 16 ? BitConverter.ToInt16(d, o) / 32768f
                            : bits == 24 ? (d[o] | d[o + 1] << 8 | (sbyte)d[o + 2] << 16) / 8388608f
                            : BitConverter.ToInt32(d, o) / 2147483648f;
                    }
                    return new AudioClip { name = name, data = s, channels = channels, frequency = rate };
                }
                p += size + (size & 1);
            }
            return null;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        AudioClip sounding;
        float started, oneShotsEnd;
        readonly List<(AudioClip clip, float start, float scale, float pitch)> oneShots = new List<(AudioClip, float, float, float)>();

        public AudioClip clip;
        public float volume = 1f, pitch = 1f, spatialBlend, dopplerLevel = 1f, minDistance = 1f, maxDistance = 500f, spread;
        public bool loop, playOnAwake = true, ignoreListenerPause;
        public int priority = 128;
        public AudioRolloffMode rolloffMode;

        // Playing while the clip (or a one-shot) has not run its length at the source's pitch, on the unscaled clock.
        public bool isPlaying
        {
            get
            {
                if (!isActiveAndEnabled) return false;
                float now = Time.unscaledTime;
                return now < oneShotsEnd || sounding && (loop || (now - started) * Math.Abs(pitch) < sounding.length);
            }
        }

        public void Play() { sounding = isActiveAndEnabled ? clip : null; started = Time.unscaledTime; }
        public void Stop() { sounding = null; oneShotsEnd = 0f; oneShots.Clear(); }
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (!clip || !isActiveAndEnabled) return;
            float end = Time.unscaledTime + (pitch != 0f ? clip.length / Math.Abs(pitch) : float.PositiveInfinity);
            oneShotsEnd = Math.Max(oneShotsEnd, end);
            oneShots.RemoveAll(o => Time.unscaledTime - o.start > o.clip.length / Math.Max(Math.Abs(o.pitch), 1e-3f));
            oneShots.Add((clip, Time.unscaledTime, volumeScale, pitch));
        }

        // What the source adds to the mix at this time of the unscaled clock.
        internal float Mix(double time, int channel)
        {
            if (!isActiveAndEnabled) return 0f;
            float v = 0f;
            if (sounding && time >= started) v += sounding.Sample((time - started) * pitch, channel, loop);
            foreach (var o in oneShots)
                if (time >= o.start) v += o.scale * o.clip.Sample((time - o.start) * o.pitch, channel, false);
            return v * volume;
        }
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
    }

    public static class AudioSettings
    {
        /// <summary>
        /// Speaker mode and sample rate are fixed at stereo and 48000 in this stub, whereas Unity
        /// reports the audio output's configured values.
        /// </summary>
        public static AudioSpeakerMode speakerMode => AudioSpeakerMode.Stereo;
        public static int outputSampleRate => 48000;
        // The mixer runs headless alongside the frames: its clock is the unscaled game clock.
        public static double dspTime => Time.unscaledTime;
    }

    public static class AudioRenderer
    {
        static bool capturing;
        static double from;
        static long rendered;

        public static bool Start() { capturing = true; from = Time.unscaledTime; rendered = 0; return true; }
        public static bool Stop() { bool was = capturing; capturing = false; return was; }
        public static int GetSampleCountForCaptureFrame()
        {
            return capturing ? Mathf.RoundToInt(AudioSettings.outputSampleRate * Time.unscaledDeltaTime) : 0;
        }
        public static bool Render(NativeArray<float> buffer)
        {
            if (!capturing) return false;
            int channels = (int)AudioSettings.speakerMode, rate = AudioSettings.outputSampleRate;
            var sources = new List<AudioSource>(Object.Live<AudioSource>());
            for (int i = 0; i < buffer.Length; i++)
            {
                double time = from + (rendered + i / channels) / (double)rate;
                float v = 0f;
                foreach (var source in sources) v += source.Mix(time, i % channels);
                buffer[i] = v * AudioListener.volume;
            }
            rendered += buffer.Length / channels;
            return true;
        }
    }
}
