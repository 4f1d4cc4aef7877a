using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TelneVia
{
    // What every landed hit gets: hit-stop, impact shake, flash and block punch.
    // The freeze scales with the hit, so a heavy hit is the one you clearly feel.
    internal static class Impact
    {
        /// <summary>
        /// Starts at -1 so no frame matches before the first hit.
        /// </summary>
        private static int _hitFrame = -1;

        // A target recently hit by the local player, watched for a stagger or a kill.
        private sealed class Watch
        {
            public Character Target;
            public float Time;
            public bool Melee;
            public bool Staggered;
            public Color Flash;
        }

        private sealed class Freeze
        {
            public Animator Animator;
            public float Left;
            public float Speed;
        }

        private const float OneHanded = 0.38f;      // vanilla freeze after a swing
        private const float TwoHanded = 0.5f;
        private const float Unarmed = 0.3f;
        private const float Secondary = 1.25f;      // area + knockback + more stamina
        private const float Block = 0.35f;          // blocking a monster's attack
        private const float Parry = 0.55f;          // the perfect block: the satisfying one
        private const float GuardBroken = 0.6f;     // your own guard broken by a block
        private const float PerfectBlockWindow = 0.25f; // vanilla's PerfectBlock = m_perfectBlockTime
        private const float VanillaFreeze = 0.15f;
        private const float HeavyPower = 0.65f;
        private const float WatchTime = 0.6f;       // long enough to know the killing hit
        private const float FrozenSpeed = 0.05f;    // nearly stopped, still animating
        private const float MaxFreeze = 0.3f;       // cap on any freeze
        private const float MineTime = 1.5f;        // a stagger/death within this after my hit is one of mine

        // The power of this frame's melee hit: the hardest one wins, so a cleave's frame
        // takes its strongest hit, not whichever was processed last.
        private static float _hitPower;
        private static bool _hitCrit;
        private static Vector3 _hitPoint;

        private static readonly List<Watch> Watches = new List<Watch>();
        private static readonly Dictionary<Character, Freeze> Freezes = new Dictionary<Character, Freeze>();
        private static readonly List<Character> Done = new List<Character>();

        // Targets my hits reached, and when.
        private static readonly Dictionary<Character, float> Mine = new Dictionary<Character, float>();

        // Targets whose critical already fired: one critical effect per target within a short window.
        private static readonly Dictionary<Character, float> CritShown = new Dictionary<Character, float>();
        private static readonly List<Character> Stale = new List<Character>();

        // Fields by NAME, never baked offsets: the game gets updated and that must not brick this.
        private static FieldInfo _secondary;
        private static FieldInfo _animEvent;
        private static FieldInfo _animator;
        private static MethodInfo _freezeFrame;

        internal static void Apply(Harmony harmony)
        {
            // AccessTools gives null for a missing name. IsSecondary, FreezeCharacter and
            // ExtendOwnFreeze then skip their effect instead of failing.
            _secondary = AccessTools.Field(typeof(Humanoid), "m_currentAttackIsSecondary");
            _animEvent = AccessTools.Field(typeof(Character), "m_animEvent");
            _animator = AccessTools.Field(typeof(Character), "m_animator");
            _freezeFrame = AccessTools.Method(typeof(CharacterAnimEvent), "FreezeFrame");

            // Prefix on the game's Damage, at priority 400.
            Plugin.PatchMethod(harmony, typeof(Character), "Damage", typeof(Impact), nameof(BeforeDamage), null, 400);

            // Fires on every hit that lands with a frame freeze. Our postfix runs right after it.
            Plugin.PatchMethod(harmony, typeof(Character), "FreezeFrame", typeof(Impact), null, nameof(OnHitLanded), 400);

            Plugin.PatchMethod(harmony, typeof(Humanoid), "BlockAttack", typeof(Impact), nameof(BeforeBlock), nameof(AfterBlock), 400);
        }

        internal static bool HitByMe(Character character)
        {
            float at;
            // An entry counts as mine only for MineTime seconds after my last hit on it.
            return character != null && Mine.TryGetValue(character, out at) && Time.time - at <= MineTime;
        }

        // Every hit the local player deals to a living target, melee and ranged.
        private static void BeforeDamage(Character __instance, HitData hit)
        {
            Player local = Player.m_localPlayer;
            if (!Plugin.Enabled.Value || local == null || hit == null || __instance == null || __instance == local) return;
            // Only hits credited to the local player get any effect.
            if (!hit.m_attacker.Equals(local.GetZDOID())) return;
            // Corpses are never watched. Otherwise the next Update would treat them as a fresh
            // kill.
            if (__instance.IsDead() || __instance.GetHealth() <= 0f) return; // already dead

            // Damage is measured against max health, floored at 40 so weak targets don't all read
            // as full power, then boosted by 1.25 and clamped to 0..1. For example, 60 damage on
            // 200 health gives sqrt(0.3) * 1.25 ≈ 0.68, which is a heavy hit (at least
            // HeavyPower).
            float power = Mathf.Clamp01(Mathf.Sqrt(hit.GetTotalDamage() / Mathf.Max(__instance.GetMaxHealth(), 40f)) * 1.25f);

            BaseAI ai = __instance.GetBaseAI();
            bool backstab = hit.m_backstabBonus > 1f && ai != null && !ai.IsAlerted();
            bool melee = !hit.m_ranged;
            Mine[__instance] = Time.time;

            Combo.AddHit(Plugin.NumbersOn.Value ? 0f : hit.GetTotalDamage());

            if (melee)
            {
                // The first hit of a new frame resets the accumulators, so power and crit never
                // carry over from an earlier frame.
                if (_hitFrame != Time.frameCount) { _hitFrame = Time.frameCount; _hitPower = 0f; _hitCrit = false; }
                // Because of >=, an equal later hit takes over the kick point.
                if (power >= _hitPower) { _hitPower = power; _hitPoint = hit.m_point; }
                _hitCrit |= backstab;   // a crit anywhere in the cleave makes the frame a crit
            }
            else if (Plugin.RangedShake.Value > 0f)
            {
                // No own hit-stop on purpose: a stutter per arrow would punish exactly the
                // archer you want to stay. The shake is the hit; the flash is the target cue.
                CameraFeel.AddImpact(0.16f * Plugin.RangedShake.Value * (0.6f + 0.6f * power), 0.30f * Plugin.MeleePunch.Value * Plugin.RangedShake.Value);
            }

            // The target's hit-stop: stronger on a backstab, weaker for a ranged hit.
            if (Plugin.HitStop.Value)
            {
                // With HitStopTarget 0.1 and power 0.5, a melee hit freezes for 0.1 * (0.6 + 0.4)
                // = 0.1 s. A ranged hit gets 0.06 s. A backstab multiplies by 1.5 and adds
                // HitStopCrit, and FreezeCharacter caps the total at MaxFreeze.
                float freeze = Plugin.HitStopTarget.Value * (0.6f + 0.8f * power) * (backstab ? 1.5f : 1f) * (melee ? 1f : 0.6f);
                if (backstab) freeze += Plugin.HitStopCrit.Value;
                FreezeCharacter(__instance, freeze);
            }

            Color flashColor = backstab ? Plugin.FlashCritColor.Value : FlashColorOf(hit);
            if (melee || Plugin.FlashRanged.Value)
            {
                HitFlash.Trigger(__instance, flashColor, (0.7f + 0.5f * power) * (backstab ? 1.3f : 1f));
            }

            AddWatch(__instance, melee, flashColor);
        }

        // The element the hit leans toward, for the flash: the strongest element decides it,
        // and it has to reach at least the whole physical pool.
        private static Color FlashColorOf(HitData hit)
        {
            Color plain = Plugin.FlashColor.Value;
            if (!Plugin.FlashElement.Value) return plain;

            HitData.DamageTypes d = hit.m_damage;
            float physical = d.m_damage + d.m_blunt + d.m_slash + d.m_pierce + d.m_chop + d.m_pickaxe;
            float best = 0f;
            int bestKind = -1;
            Pick(d.m_fire, 1, ref best, ref bestKind);
            Pick(d.m_frost, 2, ref best, ref bestKind);
            Pick(d.m_lightning, 3, ref best, ref bestKind);
            Pick(d.m_poison, 4, ref best, ref bestKind);
            Pick(d.m_spirit, 5, ref best, ref bestKind);
            // Elements must at least equal the physical sum. A tie between two elements keeps the
            // earlier kind, since Pick only takes a strictly larger value. With no positive
            // element, bestKind stays -1.
            if (bestKind < 0 || best < physical) return plain;

            Color c = Numbers.ElementColor(bestKind);
            // The flash always uses full alpha, whatever the element colour carries.
            c.a = 1f;
            return c;
        }

        private static void Pick(float value, int kind, ref float best, ref int bestKind) { if (value > best) { best = value; bestKind = kind; } }

        // Vanilla froze the frame on the local player's hit. Add impact shake + screen punch
        // scaled by weapon and hit, and on a heavy/critical/secondary hit extend the own freeze.
        private static void OnHitLanded(Character __instance)
        {
            Player player = __instance as Player;
            if (player == null || player != Player.m_localPlayer || !Plugin.Enabled.Value) return;

            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            float f = OneHanded;
            if (weapon?.m_shared != null)
            {
                ItemDrop.ItemData.ItemType itemType = weapon.m_shared.m_itemType;
                if (itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon ||
                    itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft) f = TwoHanded;
                else if (weapon.m_shared.m_skillType == Skills.SkillType.Unarmed) f = Unarmed;
            }
            bool secondary = IsSecondary(player);
            // For example, 0.38 * 1.25 = 0.475 for a one-handed secondary attack.
            if (secondary) f *= Secondary;

            // This relies on BeforeDamage having run in this same frame. Without it the power
            // falls back to 0.5, with no crit, no directional kick and never a big hit.
            bool sameFrame = _hitFrame == Time.frameCount;
            float power = sameFrame ? _hitPower : 0.5f;
            bool crit = sameFrame && _hitCrit;
            // With power 0.5 and no crit this is 1.0. A full-power crit gives 1.5 * 1.25 = 1.875.
            float strength = (0.5f + power) * (crit ? 1.25f : 1f);
            bool big = sameFrame && (power >= HeavyPower || crit || secondary);

            float punch = Plugin.MeleePunch.Value * strength * (big ? 1.4f : 1f);
            CameraFeel.AddImpact(f * Plugin.MeleeShake.Value * strength, punch);

            if (sameFrame && Plugin.DirectionalKick.Value && GameCamera.instance != null)
            {
                float kick = Plugin.DirectionalKickStrength.Value * (0.6f + 0.6f * power) * (big ? 1.3f : 1f);
                // Toward the strongest hit's point.
                CameraFeel.AddDirectionalKick(_hitPoint - GameCamera.instance.transform.position, kick, false);
            }

            if (big)
            {
                if (Plugin.HitStop.Value) ExtendOwnFreeze(player, Plugin.HitStopHeavy.Value * (crit ? 1.3f : 1f));
                if (Plugin.ScreenPulse.Value) ScreenPulse.Add(0.6f + 0.4f * power);
                ScreenPulse.AddBlur(0.5f + 0.5f * power);
            }
        }

        // A critical damage number on a target the local player hit recently.
        internal static void OnCriticalNumber(Character target)
        {
            if (!Plugin.Enabled.Value || target == null || !HitByMe(target)) return;

            // One critical effect per target within a short window.
            float at;
            // A second critical on the same target within 0.2 s is dropped.
            if (CritShown.TryGetValue(target, out at) && Time.time - at < 0.2f) return;
            CritShown[target] = Time.time;

            HitFlash.Trigger(target, Plugin.FlashCritColor.Value, 1.3f);
            if (Plugin.HitStop.Value) FreezeCharacter(target, Plugin.HitStopTarget.Value + Plugin.HitStopCrit.Value);
            CameraFeel.AddImpact(0.12f, Plugin.MeleePunch.Value * 0.6f);
            if (Plugin.ScreenPulse.Value) ScreenPulse.Add(0.45f);
        }

        // Prefix captures the block timer; vanilla resets it to 0 on every block. Low value
        // = just pressed block = the perfect-block punch.
        private static void BeforeBlock(Humanoid __instance, float ___m_blockTimer, out float __state)
        {
            // Harmony passes __state from this prefix to AfterBlock, so the postfix sees the timer
            // from before vanilla reset it.
            __state = ___m_blockTimer;
        }

        private static void AfterBlock(Humanoid __instance, HitData hit, bool __result, float __state)
        {
            if (!__result || __instance == null || __instance != Player.m_localPlayer || !Plugin.Enabled.Value) return;

            float falloff;
            // Staggering is checked first, so a broken guard wins over a perfect block.
            if (__instance.IsStaggering())
            {
                // Own guard broken by the block.
                CameraFeel.AddImpact(GuardBroken * Plugin.BlockShake.Value, 0f);
                falloff = 1.4f;
            }
            else if (__state >= 0f && __state < PerfectBlockWindow)
            {
                CameraFeel.AddImpact(Parry * Plugin.ParryShake.Value, Plugin.MeleePunch.Value);
                falloff = 1f;
                if (Plugin.ScreenPulse.Value) ScreenPulse.Add(0.5f);
            }
            else
            {
                CameraFeel.AddImpact(Block * Plugin.BlockShake.Value, 0f);
                falloff = 0.7f;
            }
            if (hit != null && Plugin.DirectionalKick.Value && hit.m_dir.sqrMagnitude > 0.0001f)
                CameraFeel.AddDirectionalKick(-hit.m_dir, Plugin.DirectionalKickStrength.Value * falloff, true);
        }

        private static bool IsSecondary(Humanoid character)
        {
            if (_secondary == null || character == null) return false;
            object v = _secondary.GetValue(character);
            // A null or non-bool value reads as not secondary.
            return v is bool b && b;
        }

        // ---- kills & staggers of watched targets, and the running freezes. Called every frame.
        internal static void Update(float dt)
        {
            // The loop runs in reverse because entries are removed inside it.
            for (int i = Watches.Count - 1; i >= 0; i--)
            {
                Watch w = Watches[i];
                w.Time += dt;
                Character target = w.Target;
                // A target that became null, for example a destroyed object, also counts as a
                // kill. OnKill only reads the watch, never the target.
                if (target == null || target.IsDead() || target.GetHealth() <= 0f)
                {
                    Watches.RemoveAt(i);
                    OnKill(w);
                }
                else
                {
                    if (!w.Staggered && target.IsStaggering())
                    {
                        w.Staggered = true;
                        OnStagger(target, w.Flash);
                    }

                    // Stagger is checked before expiry, so a stagger in the last frame of the
                    // window still fires.
                    if (w.Time > WatchTime) Watches.RemoveAt(i);
                }
            }

            // The reachable-targets register outlives its window; sweep it when it builds up.
            if (Mine.Count > 32)
            {
                Stale.Clear();
                foreach (KeyValuePair<Character, float> m in Mine)
                {
                    if (m.Key == null || Time.time - m.Value > MineTime) Stale.Add(m.Key);
                }
                // Removal happens after the enumeration, since a Dictionary cannot change while a
                // foreach runs over it. Done is used the same way.
                foreach (Character dead in Stale) { Mine.Remove(dead); CritShown.Remove(dead); }
            }

            if (Freezes.Count == 0) return;

            Done.Clear();
            foreach (KeyValuePair<Character, Freeze> kv in Freezes)
            {
                Freeze f = kv.Value;
                f.Left -= dt;
                if (kv.Key == null || f.Animator == null)
                {
                    Done.Add(kv.Key);
                    continue;
                }
                if (f.Left <= 0f)
                {
                    f.Animator.speed = f.Speed; // a slowed character resumes its pace, not full speed
                    Done.Add(kv.Key);
                }
                else
                {
                    // Slowed, not paused.
                    f.Animator.speed = FrozenSpeed;
                }
            }
            foreach (Character target in Done) Freezes.Remove(target);
        }

        // Restores animators we slowed down and clears all tracking.
        internal static void ReleaseAll()
        {
            // Slowed animators are restored before the map is cleared. Otherwise they would stay
            // at FrozenSpeed.
            foreach (KeyValuePair<Character, Freeze> kv in Freezes)
            {
                if (kv.Value.Animator != null) kv.Value.Animator.speed = kv.Value.Speed;
            }
            Freezes.Clear();
            Watches.Clear();
            Mine.Clear();
            CritShown.Clear();
        }

        // ---- death & stagger feel ----

        // A watched target died: the killing-blow punch, pulse, blur and fade.
        private static void OnKill(Watch watch)
        {
            if (!Plugin.Enabled.Value || !Plugin.KillStagger.Value) return;
            float s = Plugin.KillStrength.Value;
            if (s <= 0f) return;

            CameraFeel.AddImpact(0.35f * s, Plugin.MeleePunch.Value * 0.8f * s);
            if (Plugin.ScreenPulse.Value) ScreenPulse.Add(0.8f * s);
            ScreenPulse.AddBlur(0.8f * s);
            ScreenPulse.AddFade(s);

            // Only a fresh melee kill extends the own hit-stop.
            if (watch.Melee && watch.Time <= 0.12f && Plugin.HitStop.Value)
            {
                Player local = Player.m_localPlayer;
                if (local != null) ExtendOwnFreeze(local, Plugin.HitStopHeavy.Value * 1.5f * s);
            }
        }

        // A watched target started staggering: shake, flash in the last hit's colour and a short freeze.
        private static void OnStagger(Character target, Color flash)
        {
            if (!Plugin.Enabled.Value || !Plugin.KillStagger.Value) return;
            float s = Plugin.StaggerStrength.Value;
            if (s <= 0f) return;

            CameraFeel.AddImpact(0.25f * s, Plugin.MeleePunch.Value * 0.6f * s);
            HitFlash.Trigger(target, flash, 1.2f * s);
            if (Plugin.HitStop.Value) FreezeCharacter(target, 0.08f * s);
            if (Plugin.ScreenPulse.Value) ScreenPulse.Add(0.5f * s);
        }

        private static void AddWatch(Character target, bool melee, Color flash)
        {
            for (int i = 0; i < Watches.Count; i++)
            {
                if (Watches[i].Target == target)
                {
                    Watch w = Watches[i];
                    // A new hit restarts the WatchTime window and the kill freshness.
                    w.Time = 0f;
                    w.Melee = melee;
                    w.Flash = flash;
                    // A stagger already in progress is marked as seen, so it doesn't fire
                    // OnStagger again.
                    w.Staggered |= target.IsStaggering();
                    return;
                }
            }
            // A target that is already staggering when first hit never triggers OnStagger for that
            // stagger.
            Watches.Add(new Watch { Target = target, Melee = melee, Staggered = target.IsStaggering(), Flash = flash });
        }

        // Freezes a character's animation for `time` seconds (capped, refresh-extends an existing freeze).
        private static void FreezeCharacter(Character character, float time)
        {
            if (time <= 0.001f || _animator == null || character == null) return;
            time = Mathf.Min(time, MaxFreeze);

            Freeze existing;
            if (Freezes.TryGetValue(character, out existing))
            {
                // A refresh keeps the longer of the remaining and new time without adding them. It
                // returns before re-reading the speed, which would capture FrozenSpeed and leave
                // the character slowed after the freeze.
                existing.Left = Mathf.Max(existing.Left, time);
                return;
            }

            Animator anim = _animator.GetValue(character) as Animator;
            if (anim == null) return;
            float speed = anim.speed;
            // A speed at or near 0 is stored as 1, so ending the freeze never leaves the animator
            // stopped.
            Freezes[character] = new Freeze { Animator = anim, Left = time, Speed = speed > 0.01f ? speed : 1f };
            // Not 0: see Update — slowed, not paused.
            anim.speed = FrozenSpeed;
        }

        // Extends the game's own frame-freeze window (that's what actually suspends attack animation).
        private static void ExtendOwnFreeze(Player player, float extra)
        {
            if (extra <= 0.001f || _animEvent == null || _freezeFrame == null) return;
            var animEvent = _animEvent.GetValue(player) as CharacterAnimEvent;
            // For example, an extra 0.1 gives 0.25 s, while an extra 0.2 would give 0.35 s and is
            // capped at 0.3.
            if (animEvent != null) _freezeFrame.Invoke(animEvent, new object[] { Mathf.Min(VanillaFreeze + extra, MaxFreeze) });
        }
    }
}
