/*
 * Turns gameplay impacts into camera motion. AddImpact and AddDirectionalKick only raise shared
 * static targets: trauma, a field-of-view punch and a directional kick. AfterUpdate is hooked onto
 * GameCamera.UpdateCamera by Apply, which must run once before anything shows. Each call,
 * AfterUpdate decays the targets through Step and writes the result onto the camera as
 * Perlin-noise shake, a tilt and a narrower field of view.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TelneVia
{
    internal static class CameraFeel
    {
        private static float _trauma;
        /// <summary>
        /// Each effect keeps a target that impacts raise and decay pulls to zero, plus a current
        /// value that chases the target quickly, so a hit rises smoothly instead of jumping.
        /// </summary>
        private static float _punchTarget;
        private static float _punch;
        private static Vector3 _dirKickTarget;
        private static Vector3 _dirKick;

        /// <summary>
        /// Reflection handle to a static field on an optional type looked up by name; _fpLooked
        /// makes the lookup run only once, even when the type is absent.
        /// </summary>
        private static FieldInfo _fpActive;
        private static bool _fpLooked;

        internal static void Apply(Harmony harmony)
        {
            Plugin.PatchMethod(harmony, typeof(GameCamera), "UpdateCamera",
                typeof(CameraFeel), null, "AfterUpdate", 200);
        }

        internal static void AddImpact(float trauma, float punch)
        {
            float k = Plugin.ImpactStrength.Value;
            if (!Plugin.Enabled.Value || k <= 0f) return;
            _trauma = Mathf.Clamp01(_trauma + trauma * k);
            // The punch is in degrees of field of view and is capped at 10, so rapid hits cannot
            // zoom without limit.
            _punchTarget = Mathf.Min(_punchTarget + punch * k, 10f);
        }

        internal static void AddDirectionalKick(Vector3 direction, float degrees, bool recoil)
        {
            GameCamera cam = GameCamera.instance;
            float k = Plugin.ImpactStrength.Value;
            if (!Plugin.Enabled.Value || cam == null || degrees <= 0f || k <= 0f
                || direction.sqrMagnitude < 0.0001f) return;
            // Turns the world-space direction into camera space, so x tells how far to the side
            // the hit came from and y how far above or below.
            Vector3 local = Quaternion.Inverse(cam.transform.rotation) * direction.normalized;
            float x = Mathf.Clamp(local.x, -1f, 1f);
            float up = Mathf.Clamp(local.y, -1f, 1f);
            // Pitch up, then yaw toward the side the hit came from.
            Vector3 axis = recoil
                ? new Vector3(-0.7f + 0.3f * up, -0.6f * x, 0.6f * x)
                : new Vector3(0.6f - 0.4f * up, 0.7f * x, -0.6f * x);
            // Kicks add up, but the total is capped at 4 degrees; with k 1 and 3 degrees, a
            // non-recoil hit straight along the camera's forward axis gives (1.8, 0, 0).
            _dirKickTarget = Vector3.ClampMagnitude(_dirKickTarget + axis * (degrees * k), 4f);
        }

        private static bool FirstPerson()
        {
            if (!_fpLooked)
            {
                _fpLooked = true;
                System.Type t = AccessTools.TypeByName("DranezaCamera.FpsCamera");
                _fpActive = t != null ? AccessTools.Field(t, "Active") : null;
            }
            if (_fpActive == null) return false;
            object v = _fpActive.GetValue(null);
            return v is bool b && b;
        }

        private static float Noise(int lane, float time)
        {
            return Mathf.PerlinNoise(lane * 17.31f + 0.5f, time) * 2f - 1f;
        }

        private static void Step(float step)
        {
            _trauma = Mathf.Max(0f, _trauma - step * 1.8f);
            // The factor 1 - exp(-rate * step) keeps the smoothing independent of frame rate; at
            // 60 fps and rate 10, each frame removes about 15% of what is left.
            _punchTarget = Mathf.Lerp(_punchTarget, 0f, 1f - Mathf.Exp(-10f * step));
            _punch = Mathf.Lerp(_punch, _punchTarget, 1f - Mathf.Exp(-40f * step));
            _dirKickTarget = Vector3.Lerp(_dirKickTarget, Vector3.zero, 1f - Mathf.Exp(-10f * step));
            _dirKick = Vector3.Lerp(_dirKick, _dirKickTarget, 1f - Mathf.Exp(-30f * step));
        }

        private static int _frame = -1;

        private static void AfterUpdate(GameCamera __instance, float dt,
            Camera ___m_camera, Camera ___m_skyCamera, bool ___m_freeFly, bool ___m_cameraShakeEnabled)
        {
            // Only the first call in a frame advances time, and later calls in the same frame get
            // step 0. Decay runs before the early returns, so effects still fade out while
            // disabled or in free fly.
            float step = Time.frameCount != _frame ? Mathf.Max(0f, dt) : 0f;
            _frame = Time.frameCount;
            Step(step);

            if (!Plugin.Enabled.Value || ___m_freeFly || ___m_camera == null
                || Player.m_localPlayer == null) return;
            bool active = _trauma > 0.001f || _punch > 0.01f || _dirKick.sqrMagnitude > 1e-6f;
            if (!active) return;

            float share = FirstPerson() ? Plugin.FirstPersonShare.Value : 1f;
            if (share <= 0f) return;

            bool allowRotation = !Plugin.FollowGameShake.Value || ___m_cameraShakeEnabled;

            Transform t = __instance.transform;
            if (allowRotation)
            {
                Quaternion rotation = t.rotation;
                Vector3 position = t.position;

                // The directional kick leads with its aim; the trauma noise adds on top of it.
                if (_dirKick.sqrMagnitude > 1e-6f)
                {
                    Vector3 k = _dirKick * share;
                    rotation = rotation * Quaternion.Euler(k.x, k.y, k.z);
                }
                if (_trauma > 0.001f)
                {
                    // Squaring keeps light trauma subtle: trauma 0.5 gives amount 0.25, which
                    // means at most 0.75 degrees of pitch and yaw and 0.0125 units of offset.
                    float amount = _trauma * _trauma * share;
                    // Unscaled time keeps the shake moving when the time scale changes, and each
                    // noise lane shifts the Perlin input so every axis moves on its own.
                    float time = Time.unscaledTime * 22f;
                    rotation = rotation * Quaternion.Euler(3f * amount * Noise(0, time),
                        3f * amount * Noise(1, time), 2f * amount * Noise(2, time));
                    position += rotation * new Vector3(Noise(3, time), Noise(4, time), 0f) * (0.05f * amount);
                }

                t.rotation = rotation;
                t.position = position;
            }

            if (_punch > 0.01f)
            {
                // The punch, scaled by the first-person share, is taken off the current field of
                // view, and this happens even when rotation is not allowed.
                float fov = Mathf.Clamp(___m_camera.fieldOfView - _punch * share, 10f, 150f);
                ___m_camera.fieldOfView = fov;
                if (___m_skyCamera != null) ___m_skyCamera.fieldOfView = fov; // the sky keeps its scale
            }
        }
    }
}
