using HarmonyLib;
using Mirror;

namespace BigCamera {
    // Replace the game's lipsync with the live mic level
    [HarmonyPatch(typeof(PlayerLips), nameof(PlayerLips.Update))]
    internal static class LipsPatch {
        /// <summary>
        /// This runs before the game's Update, so the game's own code sees the mic level as the
        /// amplitude. Remote players keep the game's lipsync.
        /// </summary>
        private static void Prefix(PlayerLips __instance) {
            var player = __instance.playerCharacter;
            if (player != null && player.isLocalPlayer) {
                __instance.amplitude = MicVoice.Level;
            }
        }
    }
}
