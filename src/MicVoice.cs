/*
 * Measures the local microphone's loudness every frame into the shared Level, and can also play
 * the same mic audio back through a looping AudioSource. Update looks for the local player and a
 * capture clip once per second until it finds them. It then reads the samples just behind the
 * mic's write position, smooths their RMS into Level, and passes the write head on to the loopback
 * step. The loopback copies a trailing slice of the capture clip into a mirror clip of the same
 * size, and keeps its source playing a fixed distance behind the head. The static flags are
 * requests that Update acts on during its next frame.
 */
using System;
using BepInEx.Configuration;
using Dissonance;
using Dissonance.Audio.Capture;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Mirror;
using UnityEngine;
using UnityEngine.Audio;

namespace BigCamera {
    // The local mic drives your own lipsync, and the same mic can be played back
    // on a voice mixer group to hear yourself like others do.
    public class MicVoice : MonoBehaviour {
        /// <summary>
        /// A pointer constructor is required for a type that is registered into IL2CPP, which
        /// Plugin does with ClassInjector.
        /// </summary>
        public MicVoice(IntPtr ptr) : base(ptr) { }

        public const string RouteDirect = "Direct";
        public static readonly string[] Routes = { "Self Voice", "Voice", RouteDirect };

        /// <summary>
        /// Mouth opening from 0 to 1, written here and read by the lips patch; it is forced to 0
        /// whenever there is no clip or the mic has not started writing.
        /// </summary>
        public static float Level;
        public static bool CameraActive;
        public static bool LoopbackOn = true;

        private const int Window = 512;
        /// <summary>
        /// 4096 samples is about 85 ms at 48000 Hz, so each frame's copy overlaps the previous one
        /// unless a frame takes longer than that.
        /// </summary>
        private const int CopyWindow = Window * 8;

        /// <summary>
        /// These are static so the static request methods can set them without an instance.
        /// ResetCapture and UpdateLoopback clear them once handled.
        /// </summary>
        private static bool restart;
        private static bool recreate;

        private AudioClip clip;
        private AudioClip mirror;
        private AudioSource source;
        private PlayerCharacter local;
        private string device;
        private bool ownCapture;
        private float findTimer;
        private Il2CppStructArray<float> buffer;
        private Il2CppStructArray<float> copy;

        // Mic device or gain changed, start over
        public static void RestartCapture() {
            restart = true;
        }

        // Group changed, rebuild the loopback
        public static void RecreateSource() {
            recreate = true;
        }

        private void Awake() {
            // GetData fills as many samples as the array holds, so these lengths set the metering
            // and copy windows. Allocating them once avoids per-frame garbage.
            buffer = new Il2CppStructArray<float>(Window);
            copy = new Il2CppStructArray<float>(CopyWindow);
        }

        private void Update() {
            // toggle the loopback
            if (Input.GetKeyDown(KeyCode.F8)) {
                LoopbackOn = !LoopbackOn;
            }
            
            // Zeroing the timer makes the search for a new clip run in this same frame.
            if (restart) {
                ResetCapture();
                findTimer = 0;
            }

            // Unscaled time keeps the once-per-second search going even when the game's time scale
            // is 0.
            findTimer -= Time.unscaledDeltaTime;
            if (findTimer <= 0) {
                findTimer = 1;
                if (local == null) local = FindLocal();
                if (clip == null) FindClip();
            }

            if (clip == null) {
                Level = 0;
                return;
            }

            int len = clip.samples;
            // A position of 0 means the device has not written anything yet, so there is nothing
            // to measure.
            int head = Microphone.GetPosition(device);
            if (head <= 0) {
                Level = 0;
                return;
            }

            // sample the window just behind the mic's write head
            clip.GetData(buffer, Wrap(head - Window, len));
            var sum = 0f;
            for (int i = 0; i < Window; i++) sum += buffer[i] * buffer[i];

            // For example, with an RMS of 0.1 and a gain of 2.5 the target is 0.25, and from 0 the
            // Level goes to 0.125 and then 0.1875.
            float rms = Mathf.Sqrt(sum / Window);
            Level = Mathf.Lerp(Level, Mathf.Clamp01(rms * Plugin.MouthGain.Value), 0.5f);

            UpdateLoopback(head, len);
        }

        /// <summary>
        /// The extra + len handles negative input, since C# % keeps the dividend's sign: Wrap(-412,
        /// 48000) gives 47588.
        /// </summary>
        private static int Wrap(int i, int len) => ((i % len) + len) % len;

        private static PlayerCharacter FindLocal() {
            foreach (var player in GameObject.FindObjectsOfType<PlayerCharacter>()) {
                if (player.isLocalPlayer) return player;
            }
            return null;
        }

        /// <summary>
        /// The mic is ended only if this class started it, so a capture owned by Dissonance keeps
        /// running. The source is stopped but kept.
        /// </summary>
        private void ResetCapture() {
            restart = false;
            if (source != null) source.Stop();
            if (ownCapture && device != null) Microphone.End(device);
            if (mirror != null) Destroy(mirror);
            clip = null;
            mirror = null;
            device = null;
            ownCapture = false;
        }

        private void FindClip() {
            // Named mic: open it ourselves, looping
            string want = Plugin.MicName.Value;

            // No name set: reuse the clip and device Dissonance already captures from
            BasicMicrophoneCapture capture = null;
            if (string.IsNullOrEmpty(want)) {
                var dissonance = GameObject.FindObjectOfType<DissonanceComms>();
                if (dissonance != null && dissonance.MicrophoneCapture != null) {
                    capture = dissonance.MicrophoneCapture.TryCast<BasicMicrophoneCapture>();
                }
            }

            // A device name is required because Microphone.GetPosition is queried by that name.
            if (string.IsNullOrEmpty(want) && capture != null &&
                capture.Clip != null && !string.IsNullOrEmpty(capture.Device)) {
                clip = capture.Clip;
                device = capture.Device;
                return;
            }

            var devices = Microphone.devices;
            // With no devices the clip stays null, and the search repeats a second later.
            if (devices.Length == 0) return;

            // empty setting means same device the game would pick
            device = devices[0];
            foreach (var d in devices) {
                if (!string.IsNullOrEmpty(want) && d.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0) {
                    device = d;
                    break;
                }
            }

            // This opens a looping 1-second buffer, so len is 48000 samples.
            clip = Microphone.Start(device, true, 1, 48000);
            ownCapture = true;
        }

        // Duplicate the game's own clip, keep writes ahead of the playing position
        private void UpdateLoopback(int head, int len) {
            if (!LoopbackOn
                || !CameraActive
                || local == null) {
                if (source != null && source.isPlaying) source.Stop();
                return;
            }

            // A new mirror forces a new source, because the old source still holds the destroyed
            // clip.
            if (mirror == null || mirror.samples != len || mirror.frequency != clip.frequency) {
                if (mirror != null) Destroy(mirror);
                mirror = AudioClip.Create("BigCamera_Mirror", len, clip.channels, clip.frequency, false);
                recreate = true;
            }

            // Copying to the same offset keeps the mirror's sample positions aligned with the
            // capture clip.
            int from = Wrap(head - CopyWindow, len);
            clip.GetData(copy, from);
            mirror.SetData(copy, from);

            if (recreate) {
                recreate = false;
                if (source != null) Destroy(source.gameObject);
                source = null;
            }

            if (source == null) CreateSource();

            // Playback trails the head by a twentieth of a second, which is 2400 samples at 48000
            // Hz and lies inside the 4096 freshly copied samples.
            int playPos = Wrap(head - clip.frequency / 20, len);
            if (!source.isPlaying) {
                source.timeSamples = playPos;
                source.Play();
            }

            source.volume = Plugin.LoopbackVolume.Value;

            // only resync if it drifts far
            int dist = Math.Abs(source.timeSamples - playPos);
            // Distance is measured around the loop: a source at 47900 with playPos 100 is 200
            // apart, under the threshold of 6857, so it is left alone.
            if (Math.Min(dist, len - dist) > clip.frequency / 7) {
                source.timeSamples = playPos;
            }
        }

        private void CreateSource() {
            // The source follows the lip transform when it exists, otherwise the player root, so
            // 3D playback comes from the head.
            var parent = (local.looks != null && local.lips != null && local.lips.lipTransform != null)
                ? local.lips.lipTransform : local.transform;
            var go = new GameObject("BigCamera_VoiceLoopback");
            go.transform.SetParent(parent, false);
            source = go.AddComponent<AudioSource>();
            source.clip = mirror;
            source.loop = true;
            source.spatialBlend = Plugin.Loopback3D.Value ? 1f : 0f;
            source.rolloffMode = AudioRolloffMode.Logarithmic;

            string route = Plugin.LoopbackRoute.Value;
            // Direct leaves the default output in place, and a route name that matches no mixer
            // group does the same.
            if (route == RouteDirect) return;
            foreach (var group in Resources.FindObjectsOfTypeAll<AudioMixerGroup>()) {
                if (group.name == route) {
                    source.outputAudioMixerGroup = group;
                    return;
                }
            }
        }
    }
}
