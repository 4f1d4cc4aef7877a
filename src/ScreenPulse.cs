using System;
using UnityEngine;
using UnityEngine.PostProcessing;

namespace TelneVia
{
    // A short reaction of the whole screen to combat: the edges draw in and the
    // colours split, a burst of motion blur, and a drain of colour, each scaled
    // by its own Plugin setting.
    //
    // The effects are settings on the camera's PostProcessingProfile. The
    // profile's settings are remembered as they were found and put back once
    // every burst has cooled.
    internal static class ScreenPulse
    {
        // How fast each burst cools.
        private const float PulseFade = 2.4f;
        // Blur cools faster: it's a flash, not a daze.
        private const float BlurFade = 4f;
        private const float DrainFade = 2.2f;
        /// <summary>
        /// Shutter angle cap, in degrees; a full blur burst adds the whole cap.
        /// </summary>
        private const float MaxShutter = 300f;

        /// <summary>
        /// Each burst's strength runs from 0 to 1 and cools linearly. At 2.4 per second a full
        /// pulse lasts about 0.42 s, a full blur 0.25 s, and a full drain about 0.45 s.
        /// </summary>
        private static float _pulse;
        private static float _blur;
        private static float _drain;
        /// <summary>
        /// Once set, this is never cleared, so the screen effects stay off for the rest of the
        /// session.
        /// </summary>
        private static bool _failed;

        // The profile we changed, and the settings it had when we found it.
        private static PostProcessingProfile _profile;
        /// <summary>
        /// True while the remembered settings below belong to _profile. Restore must clear it
        /// before another profile is remembered.
        /// </summary>
        private static bool _saved;
        private static bool _vignetteOn;
        private static VignetteModel.Settings _vignette;
        private static bool _chromaOn;
        private static ChromaticAberrationModel.Settings _chroma;
        private static bool _blurOn;
        private static MotionBlurModel.Settings _motionBlur;
        private static bool _gradingOn;
        private static ColorGradingModel.Settings _grading;
        /// <summary>
        /// Colour grading is written back only if the drain changed it, and its enabled flag is
        /// never changed.
        /// </summary>
        private static bool _gradingTouched;

        // Starts or strengthens the edge and colour-split pulse.
        internal static void Add(float amount)
        {
            if (_failed || amount <= 0f) return;
            // Overlapping hits keep the strongest burst instead of stacking, and amounts above 1
            // are capped at 1.
            _pulse = Mathf.Clamp01(Mathf.Max(_pulse, amount));
        }

        // Starts or strengthens the motion blur burst.
        internal static void AddBlur(float amount)
        {
            if (_failed || amount <= 0f || Plugin.BlurBurst.Value <= 0f) return;
            _blur = Mathf.Clamp01(Mathf.Max(_blur, amount));
        }

        /// <summary>
        /// Starts or strengthens the colour drain. It is ignored while the KillFade setting is
        /// zero.
        /// </summary>
        internal static void AddFade(float amount)
        {
            if (_failed || amount <= 0f || Plugin.KillFade.Value <= 0f) return;
            _drain = Mathf.Clamp01(Mathf.Max(_drain, amount));
        }

        // The pulse, the blur and the drain are separate bursts on the same ease.
        // The screen is restored only when all of them have cooled.
        internal static void Update(float dt)
        {
            // Keeps running while _saved is true, even after the bursts reach zero, so the final
            // Restore still happens.
            if (_failed || (_pulse <= 0f && _blur <= 0f && _drain <= 0f && !_saved)) return;
            try { Step(dt); }
            catch (Exception e)
            {
                // The profile is put back so it isn't left mid-pulse, and a failure inside Restore
                // is swallowed.
                _failed = true;
                Plugin.Log.LogWarning("Screen effects are off: " + e.Message);
                try { Restore(); } catch (Exception) { }
            }
        }

        // Leaving the world: the profile isn't ours.
        internal static void Stop()
        {
            _pulse = _blur = _drain = 0f;
            if (!_saved) return;
            try { Restore(); }
            catch (Exception) { }
        }

        private static float Smooth(float x)
        {
            // Smoothstep. Inputs 0, 0.25, 0.5 and 1 give 0, 0.156, 0.5 and 1, so the tail of each
            // burst eases out.
            return x * x * (3f - 2f * x);
        }

        private static void Step(float dt)
        {
            _pulse = Mathf.Max(0f, _pulse - dt * PulseFade);
            _blur = Mathf.Max(0f, _blur - dt * BlurFade);
            _drain = Mathf.Max(0f, _drain - dt * DrainFade);

            // Turning a setting off mid-burst zeroes its strength, which takes the restore path
            // below while the bursts keep cooling.
            bool master = Plugin.Enabled.Value;
            bool edges = master && Plugin.ScreenPulse.Value;
            float vignette = edges
                ? Plugin.VignettePulse.Value * Smooth(_pulse)
                : 0f;
            float fringing = edges
                ? Plugin.ColorSplitPulse.Value * Smooth(_pulse)
                : 0f;
            float motion = master
                ? Plugin.BlurBurst.Value * Smooth(_blur) : 0f;
            float drain = master
                ? Plugin.KillFade.Value * Smooth(_drain) : 0f;

            var profile = FindProfile();
            // The camera's profile changed, so the old one is put back before the new one is
            // touched.
            if (profile != _profile && _saved) Restore();

            // Strengths under 0.001 count as cooled. Having no camera or no profile also restores.
            if (profile == null || (vignette <= 0.001f && fringing <= 0.001f &&
                                    motion <= 0.001f && drain <= 0.001f))
            {
                if (_saved) Restore();
                return;
            }

            // The snapshot is taken once, on the first visible frame. Later frames then add to the
            // originals, not to this code's own changes.
            if (!_saved)
            {
                _profile = profile;
                _vignetteOn = profile.vignette.enabled;
                _vignette = profile.vignette.settings;
                _chromaOn = profile.chromaticAberration.enabled;
                _chroma = profile.chromaticAberration.settings;
                _blurOn = profile.motionBlur.enabled;
                _motionBlur = profile.motionBlur.settings;
                _gradingOn = profile.colorGrading.enabled;
                _grading = profile.colorGrading.settings;
                _gradingTouched = false;
                _saved = true;
            }

            // Each effect is added on top of the profile's stored intensity, and
            // the stored settings are put back once the effect has faded.
            if (vignette > 0.001f)
            {
                // Each frame starts from the saved settings, so the added intensity never piles
                // up. For example, a stored 0.3 plus a pulse of 0.5 gives 0.8, and next frame 0.3
                // plus 0.4.
                var v = _vignette;
                if (!_vignetteOn)
                {
                    // It wasn't on: start from the default settings, held at zero.
                    v = VignetteModel.Settings.defaultSettings;
                    v.intensity = 0f;
                }
                v.intensity = Mathf.Clamp01(v.intensity + vignette);
                profile.vignette.settings = v;
                profile.vignette.enabled = true;
            }
            else
            {
                // An effect that has cooled while others still run goes back to its own saved
                // state.
                profile.vignette.settings = _vignette;
                profile.vignette.enabled = _vignetteOn;
            }

            if (fringing > 0.001f)
            {
                var c = _chroma;
                if (!_chromaOn)
                {
                    c = ChromaticAberrationModel.Settings.defaultSettings;
                    c.intensity = 0f;
                }
                c.intensity = Mathf.Clamp01(c.intensity + fringing);
                profile.chromaticAberration.settings = c;
                profile.chromaticAberration.enabled = true;
            }
            else
            {
                profile.chromaticAberration.settings = _chroma;
                profile.chromaticAberration.enabled = _chromaOn;
            }

            if (motion > 0.001f)
            {
                var m = _motionBlur;
                if (!_blurOn)
                {
                    m = MotionBlurModel.Settings.defaultSettings;
                    // A profile that didn't want blur starts from the defaults
                    // with no shutter and no frame blending.
                    m.shutterAngle = 0f;
                    m.frameBlending = 0f;
                }
                // The burst lengthens the shutter above its base, up to the cap.
                m.shutterAngle = Mathf.Min(MaxShutter,
                    Mathf.Max(m.shutterAngle, 0f) + motion * MaxShutter);
                // A base of 0 with a motion of 0.5 gives a shutter of 150. A base of 200 with the
                // same motion reaches the 300 cap.
                profile.motionBlur.settings = m;
                profile.motionBlur.enabled = true;
            }
            else
            {
                profile.motionBlur.settings = _motionBlur;
                profile.motionBlur.enabled = _blurOn;
            }

            // The drain takes the colour out of the world.
            if (_gradingOn && drain > 0.001f)
            {
                // Only an already enabled colour grading is drained. With grading off, the drain
                // shows nothing.
                var g = _grading;
                var b = g.basic;
                // For example, a saturation of 1 with a drain of 0.25 gives 0.75.
                b.saturation = Mathf.Max(0f, b.saturation * (1f - drain));
                g.basic = b;
                profile.colorGrading.settings = g;
                _gradingTouched = true;
            }
            else if (_gradingTouched)
            {
                profile.colorGrading.settings = _grading;
                _gradingTouched = false;
            }
        }

        private static void Restore()
        {
            if (_saved && _profile != null)
            {
                _profile.vignette.settings = _vignette;
                _profile.vignette.enabled = _vignetteOn;
                _profile.chromaticAberration.settings = _chroma;
                _profile.chromaticAberration.enabled = _chromaOn;
                _profile.motionBlur.settings = _motionBlur;
                _profile.motionBlur.enabled = _blurOn;
                if (_gradingTouched) _profile.colorGrading.settings = _grading;
            }
            // State is cleared even when no profile was held, so the next hit takes a fresh
            // snapshot.
            _gradingTouched = false;
            _saved = false;
            _profile = null;
        }

        private static PostProcessingProfile FindProfile()
        {
            var cam = GameCamera.instance;
            if (cam == null) return null;
            // If the camera object has no PostProcessingBehaviour, its children are searched.
            var behaviour = cam.GetComponent<PostProcessingBehaviour>();
            if (behaviour == null)
                behaviour = cam.GetComponentInChildren<PostProcessingBehaviour>();
            return behaviour != null ? behaviour.profile : null;
        }
    }
}
