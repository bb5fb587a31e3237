/*
 * BepInEx IL2CPP entry point: it binds the voice settings, registers and attaches the injected
 * components, and applies every Harmony patch in the assembly, including the lips patch. It then
 * picks a settings menu, using the external menu plugin if that is loaded and its own menu
 * installer otherwise. Instance is set first because Set saves through it.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using BigMenu.Api;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using Mirror;

namespace BigCamera {
    [BepInPlugin("com.rendaro.bigwalk.bigcamera", "BigCamera", "1.0.0")]
    [BepInDependency("com.rendaro.bigmenu", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BasePlugin {
        public static Plugin Instance;

        public static ConfigEntry<string> MicName;
        public static ConfigEntry<float> MouthGain;
        public static ConfigEntry<float> LoopbackVolume;
        public static ConfigEntry<string> LoopbackRoute;
        public static ConfigEntry<bool> Loopback3D;

        public override void Load() {
            Instance = this;

            MicName = Config.Bind("Voice",
                "LoopbackMic", "",
                "Part of the mic device name to use. Empty uses the game's mic");

            MouthGain = Config.Bind("Voice",
                "MouthGain", 2.5f,
                "How strongly your mic level opens your mouth");

            LoopbackVolume = Config.Bind("Voice",
                "LoopbackVolume", 1f,
                "Volume of the voice loopback");

            LoopbackRoute = Config.Bind("Voice",
                "LoopbackRoute", MicVoice.Routes[0],
                "Self Voice, Voice, or Direct (no mixer group)");
            Loopback3D = Config.Bind("Voice",
                "Loopback3D", true,
                "Play the loopback from your mouth instead of flat in your ears");

            // IL2CPP must know an injected type before AddComponent can create it, so registration
            // comes first.
            ClassInjector.RegisterTypeInIl2Cpp<CameraLocker>();
            ClassInjector.RegisterTypeInIl2Cpp<MicVoice>();
            AddComponent<CameraLocker>();
            AddComponent<MicVoice>();

            var harmony = new Harmony("com.rendaro.bigwalk.bigcamera");
            harmony.PatchAll();

            // The dependency is soft, so presence is checked at runtime; otherwise the built-in
            // menu is patched in with the same Harmony instance.
            if (IL2CPPChainloader.Instance.Plugins.ContainsKey("com.rendaro.bigmenu")) {
                BigMenuHook.Register();
            } else {
                MenuSettings.Install(harmony);
            }
        }

        /// <summary>
        /// Assigns the value and writes the config file at once; Load must have run first, because
        /// the save goes through Instance.
        /// </summary>
        public static void Set<T>(ConfigEntry<T> entry, T value) {
            entry.Value = value;
            Instance.Config.Save();
        }
    }
}
