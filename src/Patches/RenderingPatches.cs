/*
 * Applies three rendering settings: a particle raycast budget, a cap on shadow distance, and a
 * cull distance for the "Default_small" camera layer. The budget and cull settings save the
 * original value on their first change and restore it when disabled. The shadow cap keeps the
 * uncapped distance so raising or removing the cap can bring it back. ApplyQuality runs after the
 * game applies quality settings; ApplyCullDistances runs when the game camera wakes; Reapply runs
 * both.
 */
using HarmonyLib;
using UnityEngine;

namespace LeanHeim.Patches
{
    [HarmonyPatch]
    internal static class RenderingPatches
    {
        /// <summary>
        /// These flags mark the saved originals as valid; each is cleared again on restore.
        /// </summary>
        private static bool _raycastSaved;
        private static bool _cullSaved;
        private static int _origRaycast;
        private static bool _origSpherical;
        /// <summary>
        /// The uncapped shadow distance from the last ApplyQuality call.
        /// </summary>
        private static float _shadowBase;

        // ------------------------------------------------------------------ rendering & quality

        // Re-apply after the game applies its own quality settings.
        [HarmonyPatch(typeof(GraphicsSettingsManager), "ApplyQualitySettings")]
        [HarmonyPostfix]
        private static void ApplyQualitySettings_Postfix() => ApplyQuality(true);

        // Re-apply the cull distances when the game camera appears.
        [HarmonyPatch(typeof(GameCamera), "Awake")]
        [HarmonyPostfix]
        private static void GameCamera_Awake_Postfix() => ApplyCullDistances();

        internal static void ApplyQuality(bool gameJustApplied)
        {
            bool enabled = Settings.RenderingEnabled.Value;

            int budget = Settings.ParticleRaycastBudget.Value;
            if (enabled && budget > 0)
            {
                if (!_raycastSaved)
                {
                    _origRaycast = QualitySettings.particleRaycastBudget;
                    _raycastSaved = true;
                }
                QualitySettings.particleRaycastBudget = budget;
            }
            else if (_raycastSaved)
            {
                QualitySettings.particleRaycastBudget = _origRaycast;
                _raycastSaved = false;
            }

            // Use the value the game asked for when it just applied quality settings.
            float baseShadowDist = !gameJustApplied && _shadowWritten >= 0 &&
                Mathf.Approximately(QualitySettings.shadowDistance, _shadowWritten)
                ? _shadowBase
                : QualitySettings.shadowDistance;
            // Example: the game asks for 150 and the max is 100, so 100 is written and 150 is kept
            // as the base. On Reapply with the distance still at 100, the base 150 is reused, so
            // raising the max to 200 gives 150 back. If something changed the distance meanwhile,
            // the current value becomes the new base.
            float max = Settings.MaxShadowDistance.Value;
            float target = enabled && max > 0 && baseShadowDist > max ? max : baseShadowDist;
            QualitySettings.shadowDistance = target;
            _shadowBase = baseShadowDist;
            _shadowWritten = target;
        }

        /// <summary>
        /// The last value written, -1 until the first run, so the first call always takes the
        /// current distance as its base.
        /// </summary>
        private static float _shadowWritten = -1f;

        internal static void ApplyCullDistances()
        {
            var cam = Utils.GetMainCamera();
            if (cam == null)
            {
                return;
            }
            // Without that layer nothing is changed.
            int layer = LayerMask.NameToLayer("Default_small");
            if (layer < 0)
            {
                return;
            }
            bool enabled = Settings.RenderingEnabled.Value && Settings.SmallObjectDistance.Value > 0;
            // Disabled with nothing saved means the camera was never touched, so there is nothing
            // to restore.
            if (!enabled && !_cullSaved)
            {
                return;
            }
            var dist = cam.layerCullDistances;
            if (enabled)
            {
                if (!_cullSaved)
                {
                    _origSpherical = cam.layerCullSpherical;
                    _cullSaved = true;
                }
                dist[layer] = Settings.SmallObjectDistance.Value;
                cam.layerCullDistances = dist;
                // Spherical culling is forced on while the distance applies; the saved flag is
                // restored on disable.
                cam.layerCullSpherical = true;
            }
            else
            {
                dist[layer] = 0f; // 0 = use the camera far plane
                cam.layerCullDistances = dist;
                cam.layerCullSpherical = _origSpherical;
                _cullSaved = false;
            }
        }

        /// <summary>Re-applies the quality values and cull distances.</summary>
        internal static void Reapply()
        {
            ApplyQuality(false);
            ApplyCullDistances();
        }
    }
}
