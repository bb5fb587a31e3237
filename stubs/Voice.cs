// Stand-in for the game's networking (Mirror) and its voice chat (Dissonance): the capture records the first microphone, the settings only hold their values.
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace Mirror {
    public class NetworkBehaviour : MonoBehaviour {
        /// <summary>
        /// A plain settable field here; in Mirror isLocalPlayer is a read-only property that
        /// follows the object's network identity.
        /// </summary>
        public bool isLocalPlayer;
    }
}

namespace Dissonance {
    public class DissonanceComms : MonoBehaviour {
        public Il2CppObjectBase MicrophoneCapture;
    }
}

namespace Dissonance.Audio.Capture {
    public enum NoiseSuppressionLevels { Off = -1, Low, Moderate, High, VeryHigh }

    public enum AecSuppressionLevels { Off = -1, Low, Moderate, High }

    public class BasicMicrophoneCapture : MonoBehaviour {
        public AudioClip Clip { get; private set; }
        public string Device { get; private set; }

        private void Start() {
            var devices = Microphone.devices;
            if (devices.Length == 0) return;
            Device = devices[0];
            Clip = Microphone.Start(Device, true, 1, 48000);
        }
    }
}

namespace Dissonance.Config {
    public class VoiceSettings {
        public static VoiceSettings Instance { get; set; } = new();

        public Audio.Capture.NoiseSuppressionLevels DenoiseAmount { get; set; }
        public Audio.Capture.AecSuppressionLevels AecSuppressionAmount { get; set; }
        public bool BackgroundSoundRemovalEnabled { get; set; }
    }
}
