/*
 * Checks the plug-in end to end against one shared, already loaded game from the "game" collection
 * fixture. Each test starts from default settings and an unlocked camera. It then steps frames and
 * presses keys through Engine, and reads the results from the plug-in's statics, the game's
 * players and menus, the audio source, the speaker buffer and the config file. The last two tests
 * instead run the example host as a separate process in a fresh temporary folder. They feed it
 * menu commands on standard input and parse the settings page it prints.
 */
using System;
using System.IO;
using System.Linq;
using BigCamera;
using Dissonance.Config;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static BigCamera.Tests.Game;

namespace BigCamera.Tests {
    [Collection("game")]
    public class JobTests {
        private readonly Game game;

        /// <summary>
        /// xUnit builds a new instance of this class for every test, so Reset runs before each one.
        /// </summary>
        public JobTests(Game game) {
            this.game = game;
            game.Reset();
        }

        [Fact]
        public void LoadBindsSettingsAddsComponentsAndPatches() {
            // These values were captured right after Load and before any Reset. The 0.5 comes from
            // the config file the fixture wrote, not from the default of 1 that Reset sets.
            Assert.Equal(new object[] { "", 2.5f, 0.5f, "Self Voice", true }, game.SettingsAtLoad);
            Assert.NotNull(UnityEngine.Object.FindObjectOfType<CameraLocker>());
            Assert.NotNull(UnityEngine.Object.FindObjectOfType<MicVoice>());
            // Single fails if the patch is missing or was applied twice.
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(PlayerLips), "Update")).Prefixes);
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(MainMenuManager), "Awake")).Postfixes);
        }

        [Fact]
        public void F7HoldsTheCameraWhileThePlayerMovesAndPutsItBack() {
            var camera = Camera.main.transform;
            var local = game.Content.LocalPlayer;
            Press(KeyCode.F7);
            // Press has already run one frame, so the held camera position is taken after the lock
            // took effect.
            var held = camera.position;
            local.transform.position = new Vector3(4f, 0f, 2f);
            Frames(2);
            Assert.Equal(held, camera.position);
            Assert.True(local.looks.remoteMode);
            Assert.True(MicVoice.CameraActive);

            Press(KeyCode.F7);
            // On unlocking, the camera returns to the player's new position raised by 1.6 on y:
            // (4, 0, 2) gives (4, 1.6, 2).
            Assert.Equal(new Vector3(4f, 1.6f, 2f), camera.position);
            Assert.False(local.looks.remoteMode);
            Assert.False(MicVoice.CameraActive);
            Assert.True(game.Content.RemotePlayer.looks.remoteMode);
        }

        [Fact]
        public void MicLevelDrivesOnlyTheLocalMouth() {
            // The game mic's RMS is 0.1 and MouthGain is reset to 2.5, giving 0.1 × 2.5 = 0.25.
            // The remote mouth gets nothing.
            Assert.Equal(0.25f, game.Content.LocalPlayer.lips.amplitude, 3);
            Assert.Equal(0f, game.Content.RemotePlayer.lips.amplitude);
        }

        [Fact]
        public void NamedMicIsOpenedAndTheGamesCaptureKeepsRunning() {
            // The lower-case part name is expected to pick the USB device by a case-insensitive
            // match on part of its name.
            Plugin.MicName.Value = "usb headset";
            MicVoice.RestartCapture();
            Frames(1);
            // One frame after the restart the level is still 0. After ten more frames the USB
            // mic's RMS of 0.3 × 2.5 gives 0.75.
            Assert.Equal(0f, MicVoice.Level);
            Frames(10);
            Assert.Equal(0.75f, MicVoice.Level, 2);

            Plugin.MicName.Value = "";
            MicVoice.RestartCapture();
            Settle();
            // Going back to the default name should leave the USB device stopped, reading position
            // 0, and the level back on the game mic.
            Assert.Equal(0, Microphone.GetPosition(UsbMic));
            Assert.Equal(0.25f, MicVoice.Level, 3);
        }

        [Fact]
        public void LockedCameraPlaysTheVoiceFromTheLips50msBehind() {
            Plugin.LoopbackVolume.Value = 0.5f;
            Press(KeyCode.F7);
            Frames(2);
            var source = UnityEngine.Object.FindObjectOfType<AudioSource>();
            Assert.True(source.isPlaying);
            Assert.Same(game.Content.LocalPlayer.lips.lipTransform, source.transform.parent);
            Assert.Equal("Self Voice", source.outputAudioMixerGroup.name);
            Assert.Equal(1f, source.spatialBlend);
            // 50 ms at 48000 Hz is 2400 samples. Adding 48000 before the modulo keeps the lag
            // right when the looping clip has wrapped: mic at 1000 and source at 46600 give (1000
            // − 46600 + 48000) % 48000 = 2400.
            Assert.Equal(2400, (Microphone.GetPosition(GameMic) - source.timeSamples + 48000) % 48000);
            // The square wave's 0.1 times the loopback volume of 0.5 gives a last mixed sample of
            // magnitude 0.05.
            Assert.Equal(0.05f, Math.Abs(Engine.Speaker[^1]), 4);

            // F8 toggles loopback playback while the camera is locked, and unlocking with F7 stops
            // it.
            Press(KeyCode.F8);
            Assert.False(source.isPlaying);
            Press(KeyCode.F8);
            Assert.True(source.isPlaying);
            Press(KeyCode.F7);
            Assert.False(source.isPlaying);
        }

        [Fact]
        public void BuiltInPageShowsTheSettingsOnTwoPagesAndActsAtOnce() {
            // game.Reset at the end of the loop body puts the settings back, so the pause menu
            // starts from the same defaults as the main menu.
            foreach (var menu in new[] { game.Content.MainMenu.settingsMenu, game.Content.PauseMenu.settingsMenu }) {
                var category = Open(menu);
                Assert.Equal(new[] { "PAGE", "VOICE LOOPBACK", "LOOPBACK MIC", "LOOPBACK OUTPUT", "3D LOOPBACK", "NOISE REDUCTION" },
                    category.rows.Select(Title));
                var loopback = Row(category, "VOICE LOOPBACK");
                Assert.True(loopback.label0.underline);
                // Index 1 is the second option, so loopback turns off and the underline moves from
                // label0 to label1.
                loopback.ActionSelect(1);
                Assert.False(MicVoice.LoopbackOn);
                Assert.True(loopback.label1.underline);

                Row(category, "PAGE").ActionCycle(1);
                Assert.Equal(new[] { "PAGE", "ECHO REDUCTION", "BACKGROUND SOUND REMOVAL", "MOUTH MULTIPLIER", "LOOPBACK VOLUME" },
                    category.rows.Select(Title));
                Assert.Equal("2 / 2", Shown(Row(category, "PAGE").arrayLabel));
                Row(category, "BACKGROUND SOUND REMOVAL").ActionSelect(0);
                Assert.True(VoiceSettings.Instance.BackgroundSoundRemovalEnabled);
                var volume = Row(category, "LOOPBACK VOLUME");
                Assert.Equal("100%", Shown(volume.sliderLabel));
                // Four slider steps take the volume from 100% to 80%, so each step is 5%: 1.0 − 4
                // × 0.05 = 0.8. The config file shows the change at once.
                volume.slider.value -= 4;
                volume.ActionSetFromSlider();
                Assert.Equal("80%", Shown(volume.sliderLabel));
                Assert.Contains("LoopbackVolume = 0.8", File.ReadAllText(game.ConfigFile));

                // Going back closes the category, leaving no active SettingsCatagory under the
                // menu.
                volume.ActionBack();
                Assert.Empty(menu.GetComponentsInChildren<SettingsCatagory>(false));
                game.Reset();
            }
        }

        [Fact]
        public void MenuPluginPageShowsAndSetsTheNineSettings() {
            string folder = Directory.CreateTempSubdirectory().FullName;
            string output = Host(folder, "--bigmenu", "menu main\nright LOOPBACK OUTPUT\nslide MOUTH MULTIPLIER 5\n");
            // Each printed row is the title padded to 26 characters followed by the value. Only
            // the first nine of the last ten pieces are checked.
            var page = output.Split('\n').TakeLast(10).ToArray();
            Assert.Equal(new[] { "VOICE LOOPBACK", "LOOPBACK MIC", "LOOPBACK OUTPUT", "3D LOOPBACK", "NOISE REDUCTION",
                "ECHO REDUCTION", "BACKGROUND SOUND REMOVAL", "MOUTH MULTIPLIER", "LOOPBACK VOLUME" }, page[..9].Select(l => l[..26].Trim()));
            // One step right moves the output from the default "Self Voice" to "Voice".
            Assert.Equal("Voice", page[2][26..]);
            // Five slider steps from 2.5 give 3.0x, so a step is 0.1.
            Assert.Equal("3.0x", page[7][26..]);
            Assert.Contains("LoopbackRoute = Voice", File.ReadAllText(Path.Combine(folder, "BepInEx", "config", "com.rendaro.bigwalk.bigcamera.cfg")));
        }

        [Fact]
        public void SettingsAreReadBackAtTheNextStart() {
            string folder = Directory.CreateTempSubdirectory().FullName;
            // The first run turns to page 2 and sets the multiplier to 2.5 + 7 × 0.1 = 3.2. The
            // second run only reads the page back, so 3.2x must come from the config it saved in
            // the folder.
            Host(folder, "", "menu main\nright PAGE\nslide MOUTH MULTIPLIER 7\n");
            string output = Host(folder, "", "menu main\nright PAGE\n");
            Assert.Contains("MOUTH MULTIPLIER          3.2x", output);
        }
    }
}
