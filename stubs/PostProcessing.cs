// Stand-in for Unity's old post-processing stack (UnityEngine.PostProcessing): a profile of
// models, each with an enabled flag and its settings. Nothing is drawn.
namespace UnityEngine.PostProcessing
{
    public sealed class PostProcessingBehaviour : MonoBehaviour
    {
        public PostProcessingProfile profile;
    }

    /// <summary>
    /// In the post-processing stack a profile is a ScriptableObject made with CreateInstance; here
    /// it is a plain Object built with new.
    /// </summary>
    public sealed class PostProcessingProfile : Object
    {
        public VignetteModel vignette = new VignetteModel();
        public ChromaticAberrationModel chromaticAberration = new ChromaticAberrationModel();
        public MotionBlurModel motionBlur = new MotionBlurModel();
        public ColorGradingModel colorGrading = new ColorGradingModel();
    }

    public abstract class PostProcessingModel
    {
        public bool enabled { get; set; }
    }

    public sealed class VignetteModel : PostProcessingModel
    {
        public struct Settings
        {
            public float intensity;
            public float smoothness;

            public static Settings defaultSettings => new Settings { intensity = 0.45f, smoothness = 0.2f };
        }

        public Settings settings { get; set; } = Settings.defaultSettings;
    }

    public sealed class ChromaticAberrationModel : PostProcessingModel
    {
        public struct Settings
        {
            public float intensity;

            public static Settings defaultSettings => new Settings { intensity = 0.1f };
        }

        public Settings settings { get; set; } = Settings.defaultSettings;
    }

    public sealed class MotionBlurModel : PostProcessingModel
    {
        public struct Settings
        {
            public float shutterAngle;
            public float frameBlending;

            public static Settings defaultSettings => new Settings { shutterAngle = 270f, frameBlending = 0f };
        }

        public Settings settings { get; set; } = Settings.defaultSettings;
    }

    public sealed class ColorGradingModel : PostProcessingModel
    {
        public struct BasicSettings
        {
            public float saturation;
            public float contrast;
        }

        public struct Settings
        {
            public BasicSettings basic;

            public static Settings defaultSettings => new Settings { basic = new BasicSettings { saturation = 1f, contrast = 1f } };
        }

        public Settings settings { get; set; } = Settings.defaultSettings;
    }
}
