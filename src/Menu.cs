/*
 * Registers a "Big Camera" settings page through BigMenuApi whose entries read and write plugin
 * config, loopback state and the voice processing settings. It also defines a component that pins
 * the main camera in world space on F7 and switches the local player's body between local and
 * remote display. Locking also sets MicVoice.CameraActive, so loopback code can tell when the
 * camera is locked.
 */
using System;
using System.Linq;
using Dissonance.Audio.Capture;
using Dissonance.Config;
using HarmonyLib;
using BigMenu;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BigCamera
{
    internal static class BigMenuHook
    {
        /// <summary>
        /// Position 0 ("OFF") pairs with enum value -1: the getter below adds one and the setter
        /// subtracts one.
        /// </summary>
        private static readonly string[] NoiseLevels = { "OFF", "LOW", "MODERATE", "HIGH", "VERY HIGH" };
        private static readonly string[] EchoLevels = { "OFF", "LOW", "MODERATE", "HIGH" };
        /// <summary>
        /// Built fresh on every call so device changes show up. Real devices start at index 1.
        /// </summary>
        private static string[] Mics() => new[] { "Game's mic" }.Concat(Microphone.devices).ToArray();

        public static void Register()
        {
            BigMenuApi.Register("Big Camera")
                .AddToggle("VOICE LOOPBACK",
                    () => MicVoice.LoopbackOn, v => { MicVoice.LoopbackOn = v; })
                .AddChoice("LOOPBACK MIC", Mics,
                    () => Math.Max(0, Array.IndexOf(Mics(), Plugin.MicName.Value)),
                    i => { Plugin.Set(Plugin.MicName, i == 0 ? "" : Mics()[i]); MicVoice.RestartCapture(); })
                .AddChoice("LOOPBACK OUTPUT", MicVoice.Routes,
                    () => Math.Max(0, Array.IndexOf(MicVoice.Routes, Plugin.LoopbackRoute.Value)),
                    i => { Plugin.Set(Plugin.LoopbackRoute, MicVoice.Routes[i]); MicVoice.RecreateSource(); })
                .AddToggle("3D LOOPBACK",
                    () => Plugin.Loopback3D.Value,
                    v => { Plugin.Set(Plugin.Loopback3D, v); MicVoice.RecreateSource(); })
                .AddChoice("NOISE REDUCTION", NoiseLevels,
                    () => (int)VoiceSettings.Instance.DenoiseAmount + 1,
                    i => { VoiceSettings.Instance.DenoiseAmount = (NoiseSuppressionLevels)(i - 1); })
                .AddChoice("ECHO REDUCTION", EchoLevels,
                    () => (int)VoiceSettings.Instance.AecSuppressionAmount + 1,
                    i => { VoiceSettings.Instance.AecSuppressionAmount = (AecSuppressionLevels)(i - 1); })
                .AddToggle("BACKGROUND SOUND REMOVAL",
                    () => VoiceSettings.Instance.BackgroundSoundRemovalEnabled,
                    v => { VoiceSettings.Instance.BackgroundSoundRemovalEnabled = v; })
                .AddSlider("MOUTH MULTIPLIER", 0f, 10f, 0.1f,
                    () => Plugin.MouthGain.Value, v => Plugin.Set(Plugin.MouthGain, v), "0.0", "x")
                .AddSlider("LOOPBACK VOLUME", 0f, 200f, 5f,
                    () => Plugin.LoopbackVolume.Value * 100f,
                    v => Plugin.Set(Plugin.LoopbackVolume, v / 100f), "0", "%");
        }
    }

    // F7 locks / unlocks the main camera in place.
    public class CameraLocker : MonoBehaviour
    {
        /// <summary>
        /// Toggled by F7. While true, LateUpdate re-pins the camera every frame.
        /// </summary>
        private bool locked;
        private Vector3 pos;
        private Quaternion rot;
        /// <summary>
        /// Local pose at lock time. It is restored on unlock so the camera returns to its place
        /// under its parent.
        /// </summary>
        private Vector3 savedLocalPos;
        private Quaternion savedLocalRot;

        public CameraLocker(IntPtr ptr) : base(ptr) { }

        private void Update()
        {
            // Without a main camera the key press is ignored and the lock state is left unchanged.
            if (!Input.GetKeyDown(KeyCode.F7)) return;

            var cam = Camera.main;
            if (cam == null) return;

            locked = !locked;
            if (locked)
            {
                // Locking captures two poses: the local one for restoring later, and the world one
                // that LateUpdate enforces.
                savedLocalPos = cam.transform.localPosition;
                savedLocalRot = cam.transform.localRotation;
                pos = cam.transform.position;
                rot = cam.transform.rotation;
            }
            else
            {
                cam.transform.localPosition = savedLocalPos;
                cam.transform.localRotation = savedLocalRot;
            }

            SetBodyMode(locked);
            MicVoice.CameraActive = locked;
        }

        private void LateUpdate()
        {
            // LateUpdate runs after every Update, so this overrides any camera movement made
            // earlier in the frame.
            if (!locked) return;
            var cam = Camera.main;
            if (cam != null) cam.transform.SetPositionAndRotation(pos, rot);
        }

        private static void SetBodyMode(bool remote)
        {
            // Only the local player's body is switched. Remote mode makes it visible from the
            // detached camera, and other players are left alone.
            foreach (var ch in FindObjectsOfType<PlayerCharacter>())
            {
                if (ch.isLocalPlayer && ch.looks is not null)
                {
                    if (remote) ch.looks.SetBodyToRemoteMode();
                    else ch.looks.SetBodyToLocalMode();
                }
            }
        }
    }
}
