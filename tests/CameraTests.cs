/*
 * Checks the camera's response to hits and blocks. Each test creates a Host, which is disposed at
 * the end, and spawns a troll in front of the player or uses the player's guard. It then fires a
 * melee hit, a block or an arrow and steps one frame or some seconds of play. Afterwards it reads
 * the main camera's field of view, rotation and vignette, or CameraFeel's private trauma value.
 * Trauma is read right after the event, and the view is read after a frame.
 */
using System;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace TelneVia.Tests
{
    public class CameraTests
    {
        /// <summary>
        /// Read by reflection because the value is private. Tests play a second or more between
        /// events, so each reading starts from a settled value.
        /// </summary>
        private static float Trauma => (float)Host.Private(typeof(CameraFeel), "_trauma");

        /// <summary>About the angle between two views, in degrees: how far the forward and up axes moved.</summary>
        private static float Angle(Quaternion a, Quaternion b) => Math.Max(
            (a * Vector3.forward - b * Vector3.forward).magnitude, (a * Vector3.up - b * Vector3.up).magnitude) / Mathf.Deg2Rad;

        /// <summary>
        /// A 300 hit on a troll at (0, 0, 4) must narrow the view by more than 0.1 and turn it by
        /// more than 0.01 degree after one frame. After 1.5 s both must return, the turn to under
        /// 0.0001 degree, so no residue may be left.
        /// </summary>
        [Fact]
        public void MeleeHitShakesAndNarrowsTheViewThenSettles()
        {
            using var host = new Host();
            Character troll = World.Spawn("Troll", 800f, new Vector3(0f, 0f, 4f));
            Camera camera = Camera.main;
            float fov = camera.fieldOfView;
            // Captured before the hit so the settle check compares against the untouched view.
            Quaternion view = camera.transform.rotation;

            host.Melee(troll, host.Hit(troll, 300f));
            // The punch is only applied to the camera on a frame, so the view is read after one.
            Host.Frame();

            Assert.True(camera.fieldOfView < fov - 0.1f);
            Assert.True(Angle(view, camera.transform.rotation) > 0.01f);

            Host.Play(1.5f);

            Assert.Equal(fov, camera.fieldOfView, 3);
            Assert.True(Angle(view, camera.transform.rotation) < 0.0001f);
        }

        [Fact]
        public void ShakeGrowsWithWeaponPowerAndCritAndArrowsShakeLightly()
        {
            using var host = new Host();
            Character troll = World.Spawn("Troll", 800f, new Vector3(0f, 0f, 4f));

            host.Melee(troll, host.Hit(troll, 128f));   // power 0.5
            // Read straight after the hit, before any frame: 0.38 × 0.6 = 0.228 for this
            // half-power hit.
            Assert.Equal(0.38f * 0.6f, Trauma, 4);
            Host.Play(1f);

            HitData backstab = host.Hit(troll, 600f);   // full power
            backstab.m_backstabBonus = 3f;
            host.Melee(troll, backstab);
            // The full-power backstab with bonus 3 scales the same product by 1.875: 0.228 × 1.875
            // = 0.4275.
            Assert.Equal(0.38f * 0.6f * 1.875f, Trauma, 4);
            Host.Play(1f);

            Character other = World.Spawn("Troll", 800f, new Vector3(1f, 0f, 4f));
            // With a two-handed weapon in the right hand, the same half-power hit reads 0.5 × 0.6
            // = 0.3.
            host.Player.m_rightItem = new ItemDrop.ItemData();
            host.Player.m_rightItem.m_shared.m_itemType = ItemDrop.ItemData.ItemType.TwoHandedWeapon;
            host.Melee(other, host.Hit(other, 128f));
            Assert.Equal(0.5f * 0.6f, Trauma, 4);
            Host.Play(1f);

            HitData arrow = host.Hit(other, 128f);
            arrow.m_ranged = true;
            // The arrow goes through Damage directly rather than host.Melee and carries m_ranged:
            // 0.16 × 0.5 × 0.9 = 0.072.
            other.Damage(arrow);
            Assert.Equal(0.16f * 0.5f * 0.9f, Trauma, 4);
            // A ranged hit must leave the attacker's animation pause timer at zero or below.
            Assert.True(host.Player.GetComponent<CharacterAnimEvent>().m_pauseTimer <= 0f);
        }

        /// <summary>
        /// The three block cases must set different trauma. A block after holding the guard 0.5 s
        /// gives 0.35 and leaves the field of view alone. A block one frame after raising the guard
        /// gives 0.55, narrows the view and lifts the vignette past 0.3. A heavy hit that staggers
        /// gives 0.6.
        /// </summary>
        [Fact]
        public void BlockParryAndBrokenGuardEachShakeTheirOwn()
        {
            using var host = new Host();
            Player player = host.Player;
            Camera camera = Camera.main;
            float fov = camera.fieldOfView;
            HitData Light() => new HitData { m_damage = new HitData.DamageTypes { m_blunt = 10f }, m_point = player.GetTopPoint() };

            player.m_blocking = true;
            Host.Play(0.5f);
            Assert.True(player.BlockAttack(Light()));
            Assert.Equal(0.35f, Trauma, 4);
            Host.Frame();
            Assert.Equal(fov, camera.fieldOfView);

            player.m_blocking = false;
            // A second with the guard down separates the cases, so the next block meets a guard
            // raised only one frame before.
            Host.Play(1f);
            player.m_blocking = true;
            Host.Frame();
            player.BlockAttack(Light());
            Assert.Equal(0.55f, Trauma, 4);
            Host.Frame();
            Assert.True(camera.fieldOfView < fov - 0.1f);
            Assert.True(camera.GetComponent<UnityEngine.PostProcessing.PostProcessingBehaviour>().profile.vignette.settings.intensity > 0.3f);

            player.m_blocking = false;
            Host.Play(1.5f);
            player.m_blocking = true;
            Host.Frame();
            // Five times the light blunt damage must break the guard, so the player staggers.
            player.BlockAttack(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 50f }, m_point = player.GetTopPoint() });
            Assert.True(player.IsStaggering());
            Assert.Equal(0.6f, Trauma, 4);
            player.m_blocking = false;
        }

        /// <summary>
        /// Directional kick is on and the melee and block shake scales are 0, so any turn comes
        /// from the kick alone. A hit on a troll at x = 2 must swing the forward axis toward +x. A
        /// block against an m_dir of -x must swing it toward -x.
        /// </summary>
        [Fact]
        public void DirectionalKickLeansTowardTheHitAndAwayFromABlock()
        {
            using var host = new Host();
            Character troll = World.Spawn("Troll", 800f, new Vector3(2f, 0f, 4f));
            Transform view = Camera.main.transform;
            float ahead = (view.rotation * Vector3.forward).x;
            Plugin.DirectionalKick.Value = true;
            Plugin.MeleeShake.Value = 0f;
            Plugin.BlockShake.Value = 0f;

            host.Melee(troll, host.Hit(troll, 300f));
            // Read 0.06 s after the hit, while the kick is still showing.
            Host.Play(0.06f);
            Assert.True((view.rotation * Vector3.forward).x > ahead + 0.001f);

            // 1.5 s lets the view return to its start before the block.
            Host.Play(1.5f);
            host.Player.m_blocking = true;
            Host.Play(0.5f);
            host.Player.BlockAttack(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 5f }, m_dir = new Vector3(-1f, 0f, 0f) });
            Host.Play(0.06f);
            Assert.True((view.rotation * Vector3.forward).x < ahead - 0.001f);
            host.Player.m_blocking = false;
        }

        /// <summary>
        /// The same 100 hit is measured twice. With FpsCamera active, the narrowing must be 0.6 of
        /// the third-person one, to three decimals.
        /// </summary>
        [Fact]
        public void FirstPersonTakesItsShare()
        {
            using var host = new Host();
            Character troll = World.Spawn("Troll", 800f, new Vector3(0f, 0f, 4f));
            Camera camera = Camera.main;
            float fov = camera.fieldOfView;

            host.Melee(troll, host.Hit(troll, 100f));
            Host.Frame();
            float thirdPerson = fov - camera.fieldOfView;
            Host.Play(1.5f);
            // Active is static, so the finally puts it back before later tests run.
            DranezaCamera.FpsCamera.Active = true;
            try
            {
                host.Melee(troll, host.Hit(troll, 100f));
                Host.Frame();
                Assert.Equal(0.6f * thirdPerson, fov - camera.fieldOfView, 3);
            }
            finally { DranezaCamera.FpsCamera.Active = false; }
        }

        /// <summary>
        /// With FollowGameShake on and the game's shake disabled, a hit still narrows the view but
        /// must leave the rotation exactly equal. With m_freeFly set, the same hit changes neither.
        /// </summary>
        [Fact]
        public void FollowingTheGameShakeKeepsOnlyThePunchAndFreeFlyShowsNothing()
        {
            using var host = new Host();
            Character troll = World.Spawn("Troll", 800f, new Vector3(0f, 0f, 4f));
            Camera camera = Camera.main;
            float fov = camera.fieldOfView;
            Quaternion view = camera.transform.rotation;
            Plugin.FollowGameShake.Value = true;
            // The game's fields are private, so they are set through Harmony's Traverse.
            Traverse.Create(GameCamera.instance).Field("m_cameraShakeEnabled").SetValue(false);

            host.Melee(troll, host.Hit(troll, 300f));
            Host.Frame();

            Assert.True(camera.fieldOfView < fov - 0.1f);
            Assert.Equal(view, camera.transform.rotation);

            Host.Play(1.5f);
            Traverse.Create(GameCamera.instance).Field("m_freeFly").SetValue(true);
            host.Melee(troll, host.Hit(troll, 300f));
            Host.Frame();

            Assert.Equal(fov, camera.fieldOfView);
            Assert.Equal(view, camera.transform.rotation);
        }
    }
}
