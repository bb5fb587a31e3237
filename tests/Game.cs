using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using TMPro;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BigCamera.Tests {
    /// <summary>
    /// One loaded plug-in on the game's content for all tests: the game's mic plays a square wave
    /// of 0.1, the USB one of 0.3, so their RMS are 0.1 and 0.3.
    /// </summary>
    public sealed class Game {
        public const string GameMic = "Built-in Microphone";
        public const string UsbMic = "USB Headset Microphone With A Long Name";
        public readonly GameContent Content;
        public readonly string ConfigFile;
        public readonly object[] SettingsAtLoad;

        public Game() {
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
            ConfigFile = Path.Combine(Paths.ConfigPath, "com.rendaro.bigwalk.bigcamera.cfg");
            File.WriteAllText(ConfigFile, "[Voice]\nLoopbackVolume = 0.5\n");
            Microphone.AddDevice(GameMic, Square(0.1f), 48000);
            Microphone.AddDevice(UsbMic, Square(0.3f), 48000);
            IL2CPPChainloader.Instance.Load(typeof(Plugin));
            SettingsAtLoad = new object[] {
                Plugin.MicName.Value, Plugin.MouthGain.Value, Plugin.LoopbackVolume.Value, Plugin.LoopbackRoute.Value, Plugin.Loopback3D.Value,
            };
            Content = GameContent.Build();
            Frames(1);
        }

        private static float[] Square(float level) => Enumerable.Range(0, 48000 * 60).Select(i => i % 2 == 0 ? level : -level).ToArray();

        public static void Frames(int count) {
            for (int i = 0; i < count; i++) Engine.Frame(1f / 60f);
        }

        public static void Press(KeyCode key) {
            Engine.Press(key);
            Frames(1);
        }

        /// <summary>
        /// Unlocks the camera and puts every setting back to its default before a test.
        /// </summary>
        public void Reset() {
            if (MicVoice.CameraActive) Press(KeyCode.F7);
            MicVoice.LoopbackOn = true;
            Plugin.MicName.Value = "";
            Plugin.MouthGain.Value = 2.5f;
            Plugin.LoopbackVolume.Value = 1f;
            Plugin.LoopbackRoute.Value = "Self Voice";
            Plugin.Loopback3D.Value = true;
            Content.LocalPlayer.transform.position = new Vector3(0f, 0f, 0f);
            MicVoice.RestartCapture();
            MicVoice.RecreateSource();
            Settle();
        }

        /// <summary>
        /// Runs 12 frames, then on until the game's mic is 12 to 24 frames past its loop point: at the
        /// point itself its position reads 0, which the plug-in takes for nothing recorded.
        /// </summary>
        public static void Settle() {
            Frames(12);
            for (int i = 0; i < 60 && Microphone.GetPosition(GameMic) is < 12 * 800 or > 24 * 800; i++) Frames(1);
        }

        public static string Title(SettingsRow row) => row.GetComponentsInChildren<TMP_Text>(true).First(t => t.name == "Title").text;

        public static string Shown(LocalizedText label) => label.GetComponent<TMP_Text>().text;

        /// <summary>
        /// Clicks the "Big Camera" sidebar button of the menu and gives the category on its first page.
        /// </summary>
        public static SettingsCatagory Open(SettingsMenu menu) {
            menu.buttonList.Single(b => b.GetComponentInChildren<TMP_Text>(true).text == "Big Camera").onClick.Invoke();
            Frames(1);
            var category = menu.GetComponentsInChildren<SettingsCatagory>(false).Single();
            Row(category, "PAGE").ActionCycle(-1);
            return category;
        }

        public static SettingsRow Row(SettingsCatagory category, string title) => category.rows.Single(r => Title(r) == title);

        /// <summary>
        /// Runs the example host in the folder with these arguments and input, and gives what it printed.
        /// </summary>
        public static string Host(string folder, string arguments, string input) {
            var start = new ProcessStartInfo("dotnet", Path.Combine(System.AppContext.BaseDirectory, "Example.dll") + " " + arguments) {
                WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true,
            };
            using var host = Process.Start(start);
            host.StandardInput.Write(input);
            host.StandardInput.Close();
            string output = host.StandardOutput.ReadToEnd();
            host.WaitForExit();
            return output;
        }
    }

    [CollectionDefinition("game")]
    public class GameCollection : ICollectionFixture<Game> { }
}
