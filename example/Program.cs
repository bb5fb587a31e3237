/*
 * Drives the game's content from the command line and standard input, so the camera plug-in can be
 * exercised without the game. Main reads the arguments first. --bigmenu adds the menu plug-in and
 * switches the menu commands to its page, --out names the WAV file for the speaker output, and
 * each --mic registers a microphone fed from a WAV file. Only then are the plug-ins loaded, the
 * content built and one frame run, after which each input line goes through Run to one handler.
 * game is set once in Main, while openMenu is set only by OpenMenu, so without --bigmenu a menu
 * command must come before any row command.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Unity.IL2CPP;
using BigMenu;
using BigMenu.Api;
using TMPro;
using UnityEngine;

namespace Example {
    /// <summary>
    /// Does the host's part: loads the plug-in through the loader, builds the game's content, then
    /// runs one command a line from standard input.
    /// </summary>
    internal static class Program {
        /// <summary>
        /// One step is 1/60 s, so 'frames 60' advances one second.
        /// </summary>
        private const float FrameTime = 1f / 60f;
        private static GameContent game;
        private static bool bigMenu;
        private static SettingsMenu openMenu;

        private static void Main(string[] args) {
            // Parsing and printing use the invariant culture, so '1.5' means one and a half on any
            // machine.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            string output = null;
            var plugins = new List<Type>();
            for (int i = 0; i < args.Length; i++) {
                if (args[i] == "--bigmenu") {
                    bigMenu = true;
                    plugins.Add(typeof(BigMenuPlugin));
                } else if (args[i] == "--out") {
                    output = args[++i];
                } else if (args[i] == "--mic") {
                    string mic = args[++i];
                    // The --mic value is name=path, split at the first '=': 'Headset=voice.wav'
                    // adds a device named Headset fed from voice.wav, before any plug-in loads.
                    var (samples, rate) = ReadWav(mic[(mic.IndexOf('=') + 1)..]);
                    Microphone.AddDevice(mic[..mic.IndexOf('=')], samples, rate);
                }
            }
            plugins.Add(typeof(BigCamera.Plugin));
            IL2CPPChainloader.Instance.Load(plugins.ToArray());
            game = GameContent.Build();
            Engine.Frame(FrameTime);

            string line;
            while ((line = Console.ReadLine()) != null) {
                try {
                    Run(line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
                } catch (Exception e) when (e is ArgumentException or FormatException or OverflowException or IndexOutOfRangeException) {
                    Console.WriteLine("error: " + e.Message);
                }
            }
            if (output != null) WriteWav(output, Engine.Speaker);
        }

        private static void Run(string[] words) {
            if (words.Length == 0) return;
            // rest is the remaining words joined by single spaces, so a run of spaces in a row
            // title collapses to one: 'slide Field  of View 2' gives 'Field of View 2'.
            string rest = string.Join(" ", words.Skip(1));
            switch (words[0]) {
                case "frames":
                    Frames(int.Parse(rest));
                    break;
                case "key":
                    Engine.Press(Enum.Parse<KeyCode>(rest));
                    Frames(1);
                    break;
                case "move":
                    // Takes x y z; extra numbers are ignored, and fewer than three raise
                    // IndexOutOfRangeException, which is reported as an error.
                    var at = words.Skip(1).Select(float.Parse).ToArray();
                    game.LocalPlayer.transform.position = new Vector3(at[0], at[1], at[2]);
                    Frames(1);
                    break;
                case "state":
                    State();
                    break;
                case "menu":
                    OpenMenu(rest);
                    break;
                case "left" or "right" or "select" or "slide" or "back":
                    Act(words[0], rest);
                    break;
                default:
                    throw new ArgumentException("unknown command: " + words[0]);
            }
        }

        private static void Frames(int count) {
            for (int i = 0; i < count; i++) Engine.Frame(FrameTime);
        }

        private static void State() {
            Console.WriteLine($"camera {Camera.main.transform.position}  body {(game.LocalPlayer.looks.remoteMode ? "remote" : "local")}");
            Console.WriteLine($"mouth local {game.LocalPlayer.lips.amplitude:0.000}  remote {game.RemotePlayer.lips.amplitude:0.000}");
            var source = UnityEngine.Object.FindObjectOfType<AudioSource>();
            Console.WriteLine(source == null ? "loopback none" :
                $"loopback {(source.isPlaying ? "playing" : "stopped")}  under {source.transform.parent.name}  group {(source.outputAudioMixerGroup == null ? "none" : source.outputAudioMixerGroup.name)}  spatial {source.spatialBlend}  volume {source.volume}");
            Console.WriteLine("devices " + string.Join(", ", Microphone.devices));
        }

        private static void OpenMenu(string which) {
            var menu = which switch {
                "main" => game.MainMenu.settingsMenu,
                "pause" => game.PauseMenu.settingsMenu,
                _ => throw new ArgumentException("menu main or menu pause"),
            };
            // With the menu plug-in nothing is clicked and the page is printed as it is. Otherwise
            // this clicks the menu's button whose label text, inactive labels included, is 'Big
            // Camera', and remembers the menu for the row commands.
            if (!bigMenu) {
                var button = menu.buttonList.FirstOrDefault(b => b.GetComponentInChildren<TMP_Text>(true).text == "Big Camera")
                    ?? throw new ArgumentException("no Big Camera button in this menu");
                button.onClick.Invoke();
                openMenu = menu;
                Frames(1);
            }
            Print();
        }

        private static void Print() {
            if (bigMenu) {
                foreach (var item in Page().Items) Console.WriteLine($"{item.Title,-26}{item.Label}");
                return;
            }
            var category = OpenCategory();
            if (category == null) Console.WriteLine("(no category open)");
            else foreach (var row in category.rows) Console.WriteLine($"{Title(row),-26}{Show(row)}");
        }

        private static MenuPage Page() => BigMenuApi.Pages.First(p => p.Title == "Big Camera");

        /// <summary>
        /// Only active categories are searched, so this is the category being shown; the result is
        /// null before any menu command.
        /// </summary>
        private static SettingsCatagory OpenCategory() => openMenu?.GetComponentsInChildren<SettingsCatagory>(false).FirstOrDefault();

        private static string Title(SettingsRow row) => row.GetComponentsInChildren<TMP_Text>(true).First(t => t.name == "Title").text;

        /// <summary>
        /// Builds up to three parts, each only when its text is non-empty, joined by two spaces.
        /// Label0 'ON' underlined with label1 'OFF' gives '[ON]  OFF ', a value '4x' whose left
        /// button is not interactable gives '| 4x &gt;', and a slider adds its text with its raw
        /// step and maximum.
        /// </summary>
        private static string Show(SettingsRow row) {
            var parts = new List<string>();
            if (row.label0.text != "") parts.Add(Mark(row.label0) + " " + Mark(row.label1));
            string value = row.arrayLabel.GetComponent<TMP_Text>().text;
            if (value != "") parts.Add((row.leftButton.interactable ? "< " : "| ") + value + (row.rightButton.interactable ? " >" : " |"));
            string slider = row.sliderLabel.GetComponent<TMP_Text>().text;
            if (slider != "") parts.Add($"{slider}  (step {row.slider.value} of {row.slider.maxValue})");
            return string.Join("  ", parts);
        }

        private static string Mark(TMP_Text text) => text.underline ? "[" + text.text + "]" : " " + text.text + " ";

        /// <summary>
        /// Acts on a row as the game's UI does: the arrows cycle, a label selects, the slider moves
        /// by whole steps, Back leaves.
        /// </summary>
        private static void Act(string verb, string rest) {
            string title = rest;
            float number = 0f;
            if (verb is "select" or "slide") {
                // The number is taken after the last space, so titles may contain spaces: 'select
                // Auto Follow 1' gives the title 'Auto Follow' and the number 1.
                int cut = rest.LastIndexOf(' ');
                if (cut < 0) throw new ArgumentException(verb + " needs a row title and a number");
                title = rest[..cut];
                number = float.Parse(rest[(cut + 1)..]);
            }

            if (bigMenu) {
                var item = Page().Items.FirstOrDefault(i => i.Title == title) ?? throw new ArgumentException("unknown row: " + title);
                switch (verb) {
                    case "left": item.Set(item.Value - 1f); break;
                    case "right": item.Set(item.Value + 1f); break;
                    // 'select … 0' sets 1 and any other number sets 0, so on a toggle 0 means ON
                    // and 1 means OFF.
                    case "select": item.Set(number == 0f ? 1f : 0f); break;
                    // Moves by whole steps: a value of 60 with Step 5 and 'slide … 2' asks for 70,
                    // which the item's setter keeps within its range.
                    case "slide": item.Set(item.Value + number * item.Step); break;
                    default: throw new ArgumentException("the menu plug-in's page has no back row");
                }
            } else {
                // The row is looked up by title in the open category only; with no category open,
                // it is reported as unknown.
                var row = OpenCategory()?.rows.FirstOrDefault(r => Title(r) == title) ?? throw new ArgumentException("unknown row: " + title);
                switch (verb) {
                    case "left": row.ActionCycle(-1); break;
                    case "right": row.ActionCycle(1); break;
                    // The number is truncated to an index, so 1.7 selects 1.
                    case "select": row.ActionSelect((int)number); break;
                    case "slide":
                        row.slider.value += number;
                        row.ActionSetFromSlider();
                        break;
                    default: row.ActionBack(); break;
                }
            }
            Print();
        }

        /// <summary>
        /// Reads a 16-bit PCM mono WAV file: its samples and its rate.
        /// </summary>
        private static (float[], int) ReadWav(string path) {
            var bytes = File.ReadAllBytes(path);
            int rate = 0;
            // Chunks are walked from byte 12, past the RIFF header and the WAVE tag. Each chunk
            // has a 4-byte id and a 4-byte size, and the loop stops when fewer than 8 bytes remain
            // for a header.
            for (int at = 12; at + 8 <= bytes.Length;) {
                string id = Encoding.ASCII.GetString(bytes, at, 4);
                int size = BitConverter.ToInt32(bytes, at + 4);
                // The rate sits 4 bytes into the fmt body; if no fmt chunk comes before data, it
                // stays 0.
                if (id == "fmt ") rate = BitConverter.ToInt32(bytes, at + 12);
                if (id == "data") {
                    // A size larger than the rest of the file is cut to the bytes present, and two
                    // bytes make one sample, so 1000 bytes give 500 samples.
                    var samples = new float[Math.Min(size, bytes.Length - at - 8) / 2];
                    // Dividing by 32768 maps 16-bit values to -1 up to just under 1: 16384 gives
                    // 0.5.
                    for (int i = 0; i < samples.Length; i++) samples[i] = BitConverter.ToInt16(bytes, at + 8 + 2 * i) / 32768f;
                    return (samples, rate);
                }
                // Chunk bodies are padded to an even length, so a 3-byte body advances 8 + 3 + 1 =
                // 12 bytes.
                at += 8 + size + (size & 1);
            }
            throw new InvalidDataException(path + " has no data chunk");
        }

        private static void WriteWav(string path, List<float> samples) {
            using var writer = new BinaryWriter(File.Create(path));
            writer.Write("RIFF"u8);
            // The RIFF size counts everything after its own 8 bytes: 36 header bytes plus 2 per
            // sample, so 100 samples give 236.
            writer.Write(36 + samples.Count * 2);
            writer.Write("WAVEfmt "u8);
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)1);
            writer.Write(Engine.OutputRate);
            writer.Write(Engine.OutputRate * 2);
            writer.Write((short)2);
            writer.Write((short)16);
            writer.Write("data"u8);
            writer.Write(samples.Count * 2);
            // Scaled by 32767 and clamped before the cast, which truncates toward zero: 0.5
            // becomes 16383 and 1.2 becomes 32767.
            foreach (var sample in samples) writer.Write((short)Math.Clamp(sample * 32767f, -32768f, 32767f));
        }
    }
}
