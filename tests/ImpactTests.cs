/*
 * Tests the impact effects of a hit. These are the freeze that drops the target's Animator speed
 * to 0.05 and pauses the attacker, the emission flash written through a MaterialPropertyBlock with
 * an optional overlay material, and the pulse on the camera's post-processing profile. Each test
 * fires a melee hit through Host, reads the state at once or after a frame, then plays time
 * forward. It checks that speed, renderer and profile return exactly to what they were, including
 * values the creature or renderer had before.
 */
using UnityEngine;
using UnityEngine.PostProcessing;
using Xunit;

namespace TelneVia.Tests
{
    public class ImpactTests
    {
        /// <summary>
        /// Looked up once. _EmissionColor holds the flash colour, and _Value is raised by the
        /// flash.
        /// </summary>
        private static readonly int Emission = Shader.PropertyToID("_EmissionColor");
        private static readonly int Value = Shader.PropertyToID("_Value");

        /// <summary>
        /// Fetched fresh on each use from the main camera's PostProcessingBehaviour.
        /// </summary>
        private static PostProcessingProfile Profile => Camera.main.GetComponent<PostProcessingBehaviour>().profile;

        /// <summary>
        /// A 400 hit freezes the troll at 0.05 and sets the attacker's pause timer to 0.15 + 0.04 =
        /// 0.19. The troll is still frozen after 0.06 s and back to 1 after a further 0.3 s.
        /// </summary>
        [Fact]
        public void HitStopSlowsTheTargetThenGivesItsSpeedBackAndHeavyHitsExtendTheOwnFreeze()
        {
            using var host = new Host();
            Character troll = World.Spawn("Troll", 800f, new Vector3(0f, 0f, 4f));
            Animator animator = troll.GetComponentInChildren<Animator>();

            host.Melee(troll, host.Hit(troll, 400f));

            Assert.Equal(0.05f, animator.speed);
            Assert.Equal(0.15f + 0.04f, host.Player.GetComponent<CharacterAnimEvent>().m_pauseTimer, 4);
            Host.Play(0.06f);
            Assert.Equal(0.05f, animator.speed);
            Host.Play(0.3f);
            Assert.Equal(1f, animator.speed);
        }

        /// <summary>
        /// The troll starts at 0.5. Two identical hits of about 0.067 s must refresh, not stack:
        /// 0.1 s is more than one freeze but less than the 0.134 s two would add. The speed must
        /// then be the troll's own 0.5, not 1.
        /// </summary>
        [Fact]
        public void FreezeRefreshKeepsTheLongerTimeAndRestoresASlowedCreaturesOwnSpeed()
        {
            using var host = new Host();
            Character troll = World.Spawn("Troll", 800f, new Vector3(0f, 0f, 4f));
            Animator animator = troll.GetComponentInChildren<Animator>();
            animator.speed = 0.5f;

            host.Melee(troll, host.Hit(troll, 100f));   // about 0.067 s
            host.Melee(troll, host.Hit(troll, 100f));   // the same again: refreshed, not added
            Host.Frame();
            Assert.Equal(0.05f, animator.speed);
            Host.Play(0.1f);

            Assert.Equal(0.5f, animator.speed);
        }

        /// <summary>
        /// With 20 physical and 80 fire, the glow's green must be 0.54 of its red, the ratio of the
        /// fire colour (1, 0.54, 0.24). _Value must pass 0.1. After 0.2 s the renderer must have no
        /// block at all, as before the hit.
        /// </summary>
        [Fact]
        public void FlashBrightensInTheElementColourThenLeavesTheRendererAsItWas()
        {
            using var host = new Host();
            Character troll = World.Spawn("Troll", 800f, new Vector3(0f, 0f, 4f));
            Renderer renderer = troll.GetComponentInChildren<SkinnedMeshRenderer>();
            HitData hit = host.Hit(troll, 20f);
            hit.m_damage.m_fire = 80f;
            var block = new MaterialPropertyBlock();

            host.Melee(troll, hit);

            renderer.GetPropertyBlock(block);
            Color glow = block.GetColor(Emission);
            Assert.True(glow.r > 0.5f);
            Assert.Equal(0.54f, glow.g / glow.r, 3);
            Assert.True(block.GetFloat(Value) > 0.1f);
            Host.Play(0.2f);
            Assert.False(renderer.HasPropertyBlock());
        }

        /// <summary>
        /// The renderer already holds a block with _Value 0.7. With FlashKind Both, the hit adds a
        /// Hidden/Internal-Colored overlay and lifts _Value past 0.8.
        /// </summary>
        [Fact]
        public void FlashPutsBackABlockSetBeforeAndTakesItsOverlayOff()
        {
            using var host = new Host();
            Character troll = World.Spawn("Troll", 800f, new Vector3(0f, 0f, 4f));
            Renderer renderer = troll.GetComponentInChildren<SkinnedMeshRenderer>();
            Material own = renderer.sharedMaterial;
            var block = new MaterialPropertyBlock();
            block.SetFloat(Value, 0.7f);
            renderer.SetPropertyBlock(block);
            Plugin.FlashKind.Value = FlashStyle.Both;

            host.Melee(troll, host.Hit(troll, 100f));

            Material[] during = renderer.sharedMaterials;
            Assert.Equal(2, during.Length);
            Assert.Equal("Hidden/Internal-Colored", during[1].shader.name);
            renderer.GetPropertyBlock(block);
            Assert.True(block.GetFloat(Value) > 0.8f);
            Host.Play(0.2f);
            // Afterwards only the own material is left, and the earlier block is put back with 0.7
            // and black emission rather than being cleared.
            Assert.Equal(new[] { own }, renderer.sharedMaterials);
            renderer.GetPropertyBlock(block);
            Assert.Equal(0.7f, block.GetFloat(Value));
            Assert.Equal(Color.black, block.GetColor(Emission));
        }

        /// <summary>
        /// With FlashTime 0.5, the backstab flashes 0.595 s, leaving 0.295 s after 0.3 s. The weak
        /// hit asks 0.49 s, which wins. The flash still shows after 0.44 s (under 0.49) and is gone
        /// after 0.54 s.
        /// </summary>
        [Fact]
        public void FlashRefreshLastsTheLongerOfTheNewTimeAndWhatTheFirstHadLeft()
        {
            using var host = new Host();
            Character troll = World.Spawn("Troll", 10000f, new Vector3(0f, 0f, 4f));
            Renderer renderer = troll.GetComponentInChildren<SkinnedMeshRenderer>();
            Plugin.FlashTime.Value = 0.5f;
            HitData backstab = host.Hit(troll, 6400f);   // full power: 0.595 s
            backstab.m_backstabBonus = 3f;
            host.Melee(troll, backstab);
            Host.Play(0.3f);

            host.Melee(troll, host.Hit(troll, 10f));      // 0.49 s, more than the 0.295 s left
            Host.Play(0.44f);
            Assert.True(renderer.HasPropertyBlock());
            Host.Play(0.1f);
            Assert.False(renderer.HasPropertyBlock());
        }

        /// <summary>
        /// Killing a 20-health greyling with a 30 hit must narrow the view, push the vignette past
        /// 0.3, enable motion blur and pull saturation below 0.9, all after one frame.
        /// </summary>
        [Fact]
        public void KillGivesThePunchPulseBlurAndColourDrain()
        {
            using var host = new Host();
            Character greyling = World.Spawn("Greyling", 20f, new Vector3(0f, 0f, 4f));
            float fov = Camera.main.fieldOfView;

            host.Melee(greyling, host.Hit(greyling, 30f));
            Host.Frame();

            Assert.True(Camera.main.fieldOfView < fov - 0.1f);
            Assert.True(Profile.vignette.settings.intensity > 0.3f);
            Assert.True(Profile.motionBlur.enabled);
            Assert.True(Profile.colorGrading.settings.basic.saturation < 0.9f);
        }

        [Fact]
        public void StaggerWithinTheWatchFlashesFreezesAndPulses()
        {
            using var host = new Host();
            Character troll = World.Spawn("Troll", 800f, new Vector3(0f, 0f, 4f));
            Renderer renderer = troll.GetComponentInChildren<SkinnedMeshRenderer>();
            HitData hit = host.Hit(troll, 10f);
            hit.m_damage.m_fire = 40f;
            host.Melee(troll, hit);
            Host.Play(0.3f);
            Assert.False(renderer.HasPropertyBlock());
            // After 0.3 s the fire hit's flash is gone, and the vignette is at its resting 0.3.
            Assert.Equal(0.3f, Profile.vignette.settings.intensity);

            // The stagger must flash in the fire colour of the hit before it, freeze the troll at
            // 0.05 and raise the vignette again.
            troll.Stagger();
            Host.Frame();

            var block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            Color glow = block.GetColor(Emission);
            Assert.Equal(0.54f, glow.g / glow.r, 3);   // in the hit's own fire colour
            Assert.Equal(0.05f, troll.GetComponentInChildren<Animator>().speed);
            Assert.True(Profile.vignette.settings.intensity > 0.3f);
        }

        /// <summary>
        /// Settings are captured as values. A 400 hit lifts the vignette past 0.4 and enables
        /// chromatic aberration and motion blur with nonzero strength. After a second, the vignette
        /// stays enabled with its old settings, and the other two are disabled with theirs.
        /// </summary>
        [Fact]
        public void HeavyHitPulsesTheScreenThenPutsTheProfileBackAsItWas()
        {
            using var host = new Host();
            Character troll = World.Spawn("Troll", 800f, new Vector3(0f, 0f, 4f));
            PostProcessingProfile profile = Profile;
            var vignette = profile.vignette.settings;
            var chroma = profile.chromaticAberration.settings;
            var blur = profile.motionBlur.settings;

            host.Melee(troll, host.Hit(troll, 400f));
            Host.Frame();

            Assert.True(profile.vignette.settings.intensity > 0.4f);
            Assert.True(profile.chromaticAberration.enabled);
            Assert.True(profile.chromaticAberration.settings.intensity > 0f);
            Assert.True(profile.motionBlur.enabled);
            Assert.True(profile.motionBlur.settings.shutterAngle > 0f);
            Host.Play(1f);
            Assert.True(profile.vignette.enabled);
            Assert.Equal(vignette, profile.vignette.settings);
            Assert.False(profile.chromaticAberration.enabled);
            Assert.Equal(chroma, profile.chromaticAberration.settings);
            Assert.False(profile.motionBlur.enabled);
            Assert.Equal(blur, profile.motionBlur.settings);
        }
    }
}
