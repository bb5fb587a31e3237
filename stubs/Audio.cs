// Stand-in for Unity's audio: clips, microphones fed by the host's samples, and sources mixed into the speaker output.
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Audio;

namespace UnityEngine {
    public sealed class AudioClip : Object {
        internal float[] data;

        public int samples => data.Length / channels;
        public int channels { get; private set; }
        public int frequency { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new() { name = name, data = new float[lengthSamples * channels], channels = channels, frequency = frequency };

        public bool GetData(Il2CppStructArray<float> target, int offsetSamples) {
            for (int i = 0; i < target.Length; i++) target[i] = data[(offsetSamples * channels + i) % data.Length];
            return true;
        }

        public bool SetData(Il2CppStructArray<float> source, int offsetSamples) {
            for (int i = 0; i < source.Length; i++) data[(offsetSamples * channels + i) % data.Length] = source[i];
            return true;
        }
    }

    public static class Microphone {
        private sealed class Device {
            public string Name;
            public float[] Input;
            public int Rate;
            public long Taken;
            public AudioClip Clip;
            public int Head;
        }

        private static readonly List<Device> all = new();

        public static string[] devices => all.Select(d => d.Name).ToArray();

        /// <summary>
        /// The host's part: a device that records these samples, then silence.
        /// </summary>
        public static void AddDevice(string name, float[] samples, int rate)
            => all.Add(new Device { Name = name, Input = samples, Rate = rate });

        private static Device Find(string name) => all.FirstOrDefault(d => d.Name == name);

        /// <summary>
        /// An unknown name, null included, gives null here, unlike Unity, which takes a null or
        /// empty name as the default microphone. The loop flag is also ignored here and recording
        /// always wraps, whereas Unity stops when the clip is full if loop is false.
        /// </summary>
        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency) {
            var device = Find(deviceName);
            if (device == null) return null;
            device.Clip = AudioClip.Create(deviceName, lengthSec * frequency, 1, frequency, false);
            device.Head = 0;
            return device.Clip;
        }

        public static int GetPosition(string deviceName) => Find(deviceName) is { Clip: not null } device ? device.Head : 0;

        public static void End(string deviceName) {
            var device = Find(deviceName);
            if (device != null) device.Clip = null;
        }

        internal static void Advance() {
            foreach (var device in all.Where(d => d.Clip is not null)) {
                var data = device.Clip.data;
                int frequency = device.Clip.frequency;
                for (int i = Engine.Span(frequency); i > 0; i--) {
                    long at = device.Taken++ * device.Rate / frequency;
                    data[device.Head] = at < device.Input.Length ? device.Input[at] : 0f;
                    device.Head = (device.Head + 1) % data.Length;
                }
            }
        }
    }

    public enum AudioRolloffMode { Logarithmic, Linear }

    public sealed class AudioSource : Behaviour {
        public AudioClip clip;
        public bool loop;
        public float volume = 1f;
        public float spatialBlend;
        public AudioRolloffMode rolloffMode;
        public AudioMixerGroup outputAudioMixerGroup;
        public int timeSamples;

        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;

        /// <summary>
        /// Only the first channel and volume reach the mix here, unlike Unity, which attenuates by
        /// distance when spatialBlend is above 0 and routes through the mixer group. spatialBlend,
        /// rolloffMode, position and outputAudioMixerGroup change nothing.
        /// </summary>
        internal static void Advance() {
            foreach (var source in Live.OfType<AudioSource>().Where(s => s.isPlaying && s.clip != null && s.isActiveAndEnabled).ToList()) {
                int count = Engine.Span(source.clip.frequency);
                for (int i = 0; i < count; i++) {
                    if (source.timeSamples >= source.clip.samples) {
                        if (!source.loop) {
                            source.isPlaying = false;
                            break;
                        }
                        source.timeSamples = 0;
                    }
                    Engine.Mix(i, source.clip.data[source.timeSamples++ * source.clip.channels] * source.volume);
                }
            }
        }
    }
}

namespace UnityEngine.Audio {
    public class AudioMixerGroup : Object {
        public AudioMixerGroup(string name) { this.name = name; }
    }
}
