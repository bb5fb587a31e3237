/*
 * Tests drive the plug-in inside a shared `Game` fixture. They change its config values, call
 * `MicVoice`, press keys or open the settings menu, advance frames with the statically imported
 * helpers, and then check the voice level, the loopback playback, and the menu page's layout,
 * navigation, clamping and error handling. Each test gets a fresh instance whose constructor
 * resets the game, so no test depends on another's leftovers.
 */
using System;
using System.IO;
using System.Linq;
using Dissonance.Audio.Capture;
using Dissonance.Config;
using UnityEngine;
using Xunit;
using static BigCamera.Tests.Game;

namespace BigCamera.Tests {
    [Collection("game")]
    public class RuleTests {
        private readonly Game game;

        /// <summary>
        /// xUnit builds one instance per test, so `Reset` runs before every test.
        /// </summary>
        public RuleTests(Game game) {
            this.game = game;
            game.Reset();
        }

        [Fact]
        public void MouthLevelIsSmoothedHalfWayAndClamped() {
            Plugin.MouthGain.Value = 5f;
            Frames(1);
            // With the level moving half way per frame, 0.375 after one frame from a reset level
            // of zero is half of a 0.75 target.
            Assert.Equal(0.375f, MicVoice.Level, 3);
            Plugin.MouthGain.Value = 20f;
            Settle();
            // Gain 20 would push the level past 1, so after settling it stays clamped at 1.
            Assert.Equal(1f, MicVoice.Level, 3);
        }

        [Fact]
        public void UnmatchedMicNameFallsBackToTheFirstDevice() {
            Plugin.MicName.Value = "no such mic";
            MicVoice.RestartCapture();
            Settle();
            // The name matches no device, so capture falls back to the first device, which settles
            // at 0.25.
            Assert.Equal(0.25f, MicVoice.Level, 3);

            // The plug-in reopened and then ends the game's device, so the voice chat starts its capture anew.
            Plugin.MicName.Value = "";
            MicVoice.RestartCapture();
            Frames(1);
            // The frame before this lets the plug-in end the game's device before the new capture
            // component is added.
            game.Content.Comms.MicrophoneCapture = game.Content.Comms.gameObject.AddComponent<BasicMicrophoneCapture>();
            Frames(1);
        }

        [Fact]
        public void LoopbackKeepsItsDistanceThroughTheLoopPointAndResyncsOnlyFarDrift() {
            Press(KeyCode.F7);
            var source = UnityEngine.Object.FindObjectOfType<AudioSource>();
            // Adding 48000 before the modulo keeps the distance positive when the mic has wrapped
            // past the loop point but playback has not: mic 1000 and source 46600 give 2400.
            int Behind() => (Microphone.GetPosition(GameMic) - source.timeSamples + 48000) % 48000;
            Frames(60);
            Assert.Equal(2400, Behind());
            // 59 frames of 800 samples each, all at magnitude 0.1, show that playback has no
            // silent gaps after the first frame.
            Assert.All(Engine.Speaker.Skip(Engine.Speaker.Count - 59 * 800), s => Assert.Equal(0.1f, Math.Abs(s), 4));

            // A 1000-sample nudge leaves 1400, which counts as near, so it is not corrected.
            source.timeSamples = (source.timeSamples + 1000) % 48000;
            Frames(1);
            Assert.Equal(1400, Behind());
            // 7000 more samples would put playback ahead of the mic, wrapping the distance to
            // 42400. That counts as far drift and is resynced to 2400.
            source.timeSamples = (source.timeSamples + 7000) % 48000;
            Frames(1);
            Assert.Equal(2400, Behind());
        }

        [Fact]
        public void LoopbackRouteAnd3DRebuildTheSource() {
            Press(KeyCode.F7);
            // "Voice" plays through the mixer group of that name, while "Direct" and an unknown
            // route have no group.
            foreach (var (route, group) in new[] { ("Voice", "Voice"), ("Direct", null), ("Nowhere", null) }) {
                Plugin.LoopbackRoute.Value = route;
                MicVoice.RecreateSource();
                Frames(1);
                Assert.Equal(group, UnityEngine.Object.FindObjectOfType<AudioSource>().outputAudioMixerGroup?.name);
            }
            Plugin.Loopback3D.Value = false;
            MicVoice.RecreateSource();
            Frames(1);
            // `Single` also checks that rebuilding left only one `AudioSource`.
            Assert.Equal(0f, UnityEngine.Object.FindObjectsOfType<AudioSource>().Single().spatialBlend);
        }

        [Fact]
        public void PageIsACopyOfGraphicsWithItsOwnSidebarButton() {
            var menu = game.Content.MainMenu.settingsMenu;
            var category = Open(menu);
            // The Graphics page keeps its six rows, titled SETTING 30 to SETTING 35, all active
            // after the copy is made.
            Assert.Equal(Enumerable.Range(30, 6).Select(t => "SETTING " + t), menu.catagoryGraphics.rows.Select(Title));
            Assert.All(menu.catagoryGraphics.rows, r => Assert.True(r.gameObject.activeSelf));
            // The reset button is taken to be the only button with persistent click listeners,
            // inactive ones included.
            bool ResetShown(SettingsCatagory c) => c.GetComponentsInChildren<UnityEngine.UI.Button>(true)
                .Single(b => b.onClick.GetPersistentEventCount() > 0).gameObject.activeSelf;
            Assert.True(ResetShown(menu.catagoryGraphics));
            Assert.False(ResetShown(category));

            var ours = category.catagoryButton;
            var controls = menu.catagoryControls.catagoryButton;
            // The new sidebar button is last and sits between Controls and General, wrapping down
            // to General.
            Assert.Equal(ours.transform.parent.GetSiblingIndex(), ours.transform.parent.parent.childCount - 1);
            Assert.Same(ours, controls.navigation.selectOnDown);
            Assert.Same(controls, ours.navigation.selectOnUp);
            Assert.Same(menu.catagoryGeneral.catagoryButton, ours.navigation.selectOnDown);

            var rows = category.rows.ToArray();
            // Rows within the page do not wrap at either end.
            Assert.Null(rows[0].selectOnUp);
            Assert.Same(rows[1], rows[0].selectOnDown);
            Assert.Null(rows[^1].selectOnDown);
            category.rows[1].ActionBack();
        }

        [Fact]
        public void ChoicesAndPagesClampAtBothEnds() {
            var category = Open(game.Content.MainMenu.settingsMenu);
            var page = Row(category, "PAGE");
            // Cycling before the first choice stays put and disables the left arrow.
            page.ActionCycle(-1);
            Assert.Equal("1 / 2", Shown(page.arrayLabel));
            Assert.False(page.leftButton.interactable);

            var mic = Row(category, "LOOPBACK MIC");
            mic.ActionCycle(-1);
            Assert.Equal("Game's mic", Shown(mic.arrayLabel));
            Assert.False(mic.leftButton.interactable);
            mic.ActionCycle(5);
            // Five steps clamp at the last device. The label shows 24 characters, but the config
            // keeps the full name.
            Assert.Equal(UsbMic[..24], Shown(mic.arrayLabel));
            Assert.Equal(UsbMic, Plugin.MicName.Value);
            Assert.False(mic.rightButton.interactable);

            Plugin.MicName.Value = "usb";
            mic.Refresh();
            // Part of a device name is not taken as a match, so the first choice is shown.
            Assert.Equal("Game's mic", Shown(mic.arrayLabel));

            Row(category, "NOISE REDUCTION").ActionCycle(-5);
            Assert.Equal(NoiseSuppressionLevels.Off, VoiceSettings.Instance.DenoiseAmount);
            page.ActionBack();
        }

        [Fact]
        public void SlidersCountWholeStepsBothWays() {
            var category = Open(game.Content.MainMenu.settingsMenu);
            Row(category, "PAGE").ActionCycle(1);
            var mouth = Row(category, "MOUTH MULTIPLIER");
            Assert.Equal(100f, mouth.slider.maxValue);
            Assert.Equal(40f, Row(category, "LOOPBACK VOLUME").slider.maxValue);

            Plugin.MouthGain.Value = 1.23f;
            mouth.Refresh();
            // The slider counts tenths of the gain in whole steps: 1.23 gives step 12 and label
            // 1.2x, and 3 more steps give 1.5.
            Assert.Equal(12f, mouth.slider.value);
            Assert.Equal("1.2x", Shown(mouth.sliderLabel));
            mouth.slider.value += 3;
            mouth.ActionSetFromSlider();
            Assert.Equal(1.5f, Plugin.MouthGain.Value, 4);
            mouth.ActionBack();
        }

        [Fact]
        public void FailingSetterIsLoggedAndFailingGetterShowsItsFallback() {
            var settings = VoiceSettings.Instance;
            var console = Console.Out;
            var log = new StringWriter();
            try {
                // A null instance makes the noise settings' getters and setters fail.
                VoiceSettings.Instance = null;
                Console.SetOut(log);
                var category = Open(game.Content.MainMenu.settingsMenu);
                // The failing getter shows its fallback, "OFF".
                Assert.Equal("OFF", Shown(Row(category, "NOISE REDUCTION").arrayLabel));
                Row(category, "PAGE").ActionCycle(1);
                var removal = Row(category, "BACKGROUND SOUND REMOVAL");
                removal.ActionSelect(0);
                // The failing setter logs a warning to the console and marks the row label
                // underlined.
                Assert.Contains("[Warning: BigCamera]", log.ToString());
                Assert.True(removal.label1.underline);

                var mouth = Row(category, "MOUTH MULTIPLIER");
                mouth.slider.value += 1;
                mouth.ActionSetFromSlider();
                // The mouth setting does not use `VoiceSettings`, so one step up from 2.5 still
                // gives 2.6x.
                Assert.Equal("2.6x", Shown(mouth.sliderLabel));
                mouth.ActionBack();
            } finally {
                // Restoring the console and the instance keeps later tests in the shared fixture
                // unaffected.
                Console.SetOut(console);
                VoiceSettings.Instance = settings;
            }
        }
    }
}
