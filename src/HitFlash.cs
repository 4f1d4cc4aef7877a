/*
 * Gives a struck Character a short flash. Trigger filters the target and calls Begin, which
 * snapshots up to 16 mesh renderers into a Flash, records their original emission and _Value, and
 * can append a pooled additive overlay material. LateTick ages each flash and fades it,
 * quadratically in the remaining fraction. On expiry, when the target is gone, or when the feature
 * is off, End restores the renderers and returns the overlay to the pool. Any exception in Trigger
 * or LateTick sets _failed, which keeps the feature off from then on, and ReleaseAll undoes every
 * active flash.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace TelneVia
{
    // Brightens the thing that was hit, and lays an extra overlay material over its renderers.
    internal static class HitFlash
    {
        // Overlay shaders, searched in order.
        private static readonly string[] OverlayShaders =
        {
            "Hidden/Internal-Colored",
            "Legacy Shaders/Particles/Additive",
            "Particles/Additive",
            "Mobile/Particles/Additive",
            "Sprites/Default",
        };

        private const int MaxRenderers = 16; // bounds the cost of huge character setups
        /// <summary>
        /// ValueBoost is added to _Value, EmissionBoost multiplies the flash colour added to
        /// emission, and OverlayAlpha is the overlay alpha, all at full strength k = 1.
        /// </summary>
        private const float ValueBoost = 0.35f;
        private const float EmissionBoost = 1.6f;
        private const float OverlayAlpha = 0.55f;

        /// <summary>
        /// There is one Flash per target, and hitting a flashing target refreshes its entry instead
        /// of adding a second one.
        /// </summary>
        private static readonly Dictionary<Character, Flash> Flashes = new Dictionary<Character, Flash>();
        /// <summary>
        /// Scratch list, so finished entries can be removed after the dictionary has been
        /// enumerated rather than during it.
        /// </summary>
        private static readonly List<Character> Ended = new List<Character>();
        /// <summary>
        /// Overlay materials are reused across flashes, and entries that Unity has destroyed are
        /// skipped when popped.
        /// </summary>
        private static readonly Stack<Material> OverlayPool = new Stack<Material>();
        private static readonly List<Renderer> Found = new List<Renderer>();

        /// <summary>
        /// Snapshot of one renderer. HadBlock tells whether it had a property block, and the Block
        /// flags tell whether each original value came from that block or from the shared material.
        /// </summary>
        private sealed class Part
        {
            public Renderer Renderer;
            public bool HadBlock;
            public bool HasEmission;
            public bool BlockEmission;
            public Color Emission;
            public bool HasValue;
            public bool BlockValue;
            public float Value;
        }

        private sealed class Flash
        {
            public float Age;
            public float Time;
            public Color Color;
            public float Strength;
            public bool Brighten;
            public Material Overlay;
            public readonly List<Part> Parts = new List<Part>();
        }

        /// <summary>
        /// One MaterialPropertyBlock is shared: every use first loads a renderer's block into it,
        /// changes it, then writes it back.
        /// </summary>
        private static MaterialPropertyBlock _block;
        private static int _emissionId;
        private static int _valueId;
        private static int _colorId;
        private static int _tintId;

        private static Shader _overlayShader;
        private static string _overlayName;
        /// <summary>
        /// Set after the first search, so a game without any listed shader is searched only once.
        /// </summary>
        private static bool _shaderLooked;

        private static bool _logged;
        private static bool _failed;

        internal static void Trigger(Character target, Color color, float strength)
        {
            if (_failed) return;
            if (!Plugin.Enabled.Value || !Plugin.FlashOn.Value || target == null
                || target == Player.m_localPlayer) return;
            if (target.IsPlayer() && !Plugin.FlashPlayers.Value) return;
            try
            {
                // Strength is clamped to 0.2..2 before it shapes the duration and intensity.
                Begin(target, color, Mathf.Clamp(strength, 0.2f, 2f));
            }
            catch (System.Exception e)
            {
                _failed = true;
                Plugin.Log.LogWarning("Hit flash is off: " + e);
                ReleaseAll();
            }
        }

        private static void Setup()
        {
            if (_block != null) return;
            _block = new MaterialPropertyBlock();
            _emissionId = Shader.PropertyToID("_EmissionColor");
            _valueId = Shader.PropertyToID("_Value");
            _colorId = Shader.PropertyToID("_Color");
            _tintId = Shader.PropertyToID("_TintColor");
        }

        private static void Begin(Character target, Color color, float strength)
        {
            Setup();
            // Stronger hits last longer: with FlashTime 0.2, strength 1 gives 0.21 seconds and
            // strength 2 gives 0.26.
            float time = Plugin.FlashTime.Value * (0.8f + 0.25f * strength);
            Flash existing;
            if (Flashes.TryGetValue(target, out existing))
            {
                // A refresh keeps the longer of the new duration and the time left: Time 0.3 at
                // Age 0.1 leaves 0.2, so a new 0.21 wins. Parts, overlay and Brighten stay as
                // first recorded, and LateTick shows the new values on its next pass.
                existing.Time = Mathf.Max(time, existing.Time - existing.Age); existing.Age = 0f;
                existing.Color = color;
                existing.Strength = Mathf.Max(strength, existing.Strength * 0.5f);
                return;
            }

            FlashStyle kind = Plugin.FlashKind.Value;
            Flash flash = new Flash
            {
                Time = time,
                Color = color,
                Strength = strength,
                Brighten = kind != FlashStyle.Overlay
            };

            // Both and Brighten brighten the model too, under the overlay when one is available.
            bool overlayWanted = kind != FlashStyle.Brighten && OverlayShader() != null;

            Found.Clear();
            target.GetComponentsInChildren<Renderer>(false, Found);
            int brightened = 0;
            for (int i = 0; i < Found.Count; i++)
            {
                if (flash.Parts.Count >= MaxRenderers) break;
                Renderer r = Found[i];
                if (r == null || !r.enabled) continue;
                // Only skinned and plain mesh renderers are flashed, and inactive objects are not
                // collected.
                if (!(r is SkinnedMeshRenderer) && !(r is MeshRenderer)) continue;
                Material m = r.sharedMaterial;
                if (m == null) continue;
                Part part = new Part { Renderer = r };
                if (flash.Brighten)
                {
                    part.HadBlock = r.HasPropertyBlock();
                    // This overwrites _block with the renderer's current block, so values set
                    // there can be read as the originals.
                    r.GetPropertyBlock(_block);
                    part.HasEmission = m.HasProperty(_emissionId);
                    if (part.HasEmission)
                    {
                        part.BlockEmission = part.HadBlock && _block.HasProperty(_emissionId);
                        part.Emission = part.BlockEmission
                            ? _block.GetColor(_emissionId) : m.GetColor(_emissionId);
                    }
                    part.HasValue = m.HasProperty(_valueId);
                    if (part.HasValue)
                    {
                        part.BlockValue = part.HadBlock && _block.HasProperty(_valueId);
                        part.Value = part.BlockValue
                            ? _block.GetFloat(_valueId) : m.GetFloat(_valueId);
                    }
                    // This count only feeds the one-time log line.
                    if (part.HasEmission || part.HasValue) brightened++;
                }
                flash.Parts.Add(part);
            }
            Found.Clear();
            // Without usable renderers nothing is stored and no overlay is taken from the pool.
            if (flash.Parts.Count == 0) return;

            if (overlayWanted)
            {
                flash.Overlay = TakeOverlay();
                for (int i = 0; i < flash.Parts.Count; i++)
                    AddOverlay(flash.Parts[i].Renderer, flash.Overlay);
            }

            Flashes[target] = flash;
            if (!_logged)
            {
                _logged = true;
                Plugin.Log.LogInfo("Hit flash: " + kind + ". Brighten found a glow or brightness value on "
                    + brightened + " of " + flash.Parts.Count + " renderers of " + target.name
                    + "; overlay shader: " + (_overlayName ?? "none") + ".");
            }
            // Shows the flash at once at full strength instead of waiting for LateTick.
            Apply(flash, flash.Strength * Plugin.FlashStrength.Value);
        }

        private static Shader OverlayShader()
        {
            if (_shaderLooked) return _overlayShader;
            _shaderLooked = true;

            for (int i = 0; i < OverlayShaders.Length; i++)
            {
                Shader s = Shader.Find(OverlayShaders[i]);
                // Unsupported shaders are skipped, so the first supported name in list order wins.
                if (s == null || !s.isSupported) continue;
                _overlayShader = s;
                _overlayName = OverlayShaders[i];
                break;
            }
            if (_overlayShader == null)
                Plugin.Log.LogWarning("Hit flash: no overlay shader found in this game; only Brighten is used.");
            return _overlayShader;
        }

        private static Material TakeOverlay()
        {
            while (OverlayPool.Count > 0)
            {
                Material m = OverlayPool.Pop();
                if (m != null) return m;
            }
            Material material = new Material(_overlayShader);
            material.name = "TelneVia hit flash";
            material.hideFlags = HideFlags.DontSave;
            // Transparent queue, drawn after the model itself.
            material.renderQueue = 3001;
            // SrcAlpha with One adds colour times alpha onto the model without writing depth;
            // SetInt skips properties a fallback shader lacks.
            SetInt(material, "_SrcBlend", (int)BlendMode.SrcAlpha);
            SetInt(material, "_DstBlend", (int)BlendMode.One);
            SetInt(material, "_ZWrite", 0);
            SetInt(material, "_ZTest", (int)CompareFunction.LessEqual);
            SetInt(material, "_Cull", (int)CullMode.Back);
            return material;
        }

        private static void SetInt(Material material, string name, int value)
        {
            if (material.HasProperty(name)) material.SetInt(name, value);
        }

        /// <summary>
        /// The overlay is appended as an extra material slot, which Unity draws again over the
        /// renderer's last submesh.
        /// </summary>
        private static void AddOverlay(Renderer renderer, Material overlay)
        {
            Material[] current = renderer.sharedMaterials;
            Material[] array = new Material[current.Length + 1];
            System.Array.Copy(current, array, current.Length);
            array[current.Length] = overlay;
            renderer.sharedMaterials = array;
        }

        /// <summary>
        /// The first pass counts the materials to keep; if the overlay is not present, the renderer
        /// is left untouched, otherwise every copy of it is dropped.
        /// </summary>
        private static void RemoveOverlay(Renderer renderer, Material overlay)
        {
            Material[] current = renderer.sharedMaterials;
            int n = 0;
            for (int i = 0; i < current.Length; i++) if (current[i] != overlay) n++;
            if (n == current.Length) return;
            Material[] array = new Material[n];
            int j = 0;
            for (int i = 0; i < current.Length; i++) if (current[i] != overlay) array[j++] = current[i];
            renderer.sharedMaterials = array;
        }

        internal static void LateTick(float dt)
        {
            if (Flashes.Count == 0) return;
            try
            {
                Ended.Clear();
                bool live = Plugin.Enabled.Value && Plugin.FlashOn.Value;
                foreach (KeyValuePair<Character, Flash> entry in Flashes)
                {
                    Flash f = entry.Value;
                    f.Age += dt;
                    // A destroyed target compares equal to null here, so its flash ends and is
                    // removed.
                    if (entry.Key == null || !live || f.Age >= f.Time)
                    {
                        Ended.Add(entry.Key);
                        continue;
                    }
                    // The fade is quadratic in the time left: halfway through, k is a quarter of
                    // the full strength.
                    float t = 1f - f.Age / f.Time;
                    Apply(f, t * t * f.Strength * Plugin.FlashStrength.Value);
                }
                for (int i = 0; i < Ended.Count; i++)
                {
                    Flash f;
                    if (!Flashes.TryGetValue(Ended[i], out f)) continue;
                    End(f);
                    Flashes.Remove(Ended[i]);
                }
                Ended.Clear();
            }
            catch (System.Exception e)
            {
                _failed = true;
                Plugin.Log.LogWarning("Hit flash is off: " + e);
                ReleaseAll();
            }
        }

        /// <summary>
        /// New values are always the recorded original plus a boost, so repeated calls never
        /// compound; at k 1, black emission becomes the flash colour times 1.6.
        /// </summary>
        private static void Apply(Flash flash, float k)
        {
            for (int i = 0; i < flash.Parts.Count; i++)
            {
                Part part = flash.Parts[i];
                Renderer r = part.Renderer;
                if (r == null) continue;
                if (flash.Brighten && (part.HasEmission || part.HasValue))
                {
                    r.GetPropertyBlock(_block);
                    if (part.HasEmission)
                        _block.SetColor(_emissionId, part.Emission + flash.Color * (k * EmissionBoost));
                    if (part.HasValue)
                        _block.SetFloat(_valueId, part.Value + ValueBoost * k);
                    r.SetPropertyBlock(_block);
                }
            }
            if (flash.Overlay != null)
            {
                Color tint = flash.Color;
                // The alpha is clamped to 1, because k can exceed 1 when strength or FlashStrength
                // is above 1.
                tint.a = Mathf.Clamp01(OverlayAlpha * k);
                if (flash.Overlay.HasProperty(_tintId))
                {
                    flash.Overlay.SetColor(_tintId, new Color(tint.r * 0.5f, tint.g * 0.5f, tint.b * 0.5f, tint.a));
                }
                else if (flash.Overlay.HasProperty(_colorId))
                {
                    flash.Overlay.SetColor(_colorId, tint);
                }
            }
        }

        private static void End(Flash flash)
        {
            for (int i = 0; i < flash.Parts.Count; i++)
            {
                Part part = flash.Parts[i];
                Renderer r = part.Renderer;
                if (r == null) continue;
                if (flash.Overlay != null) RemoveOverlay(r, flash.Overlay);
                if (flash.Brighten && (part.HasEmission || part.HasValue))
                {
                    // A renderer that had no property block gets none back; otherwise the
                    // originals are written into its current block.
                    if (!part.HadBlock)
                    {
                        r.SetPropertyBlock(null);
                    }
                    else
                    {
                        r.GetPropertyBlock(_block);
                        Material m = r.sharedMaterial;
                        if (part.HasEmission)
                            _block.SetColor(_emissionId, part.BlockEmission || m == null
                                ? part.Emission : m.GetColor(_emissionId));
                        if (part.HasValue)
                            _block.SetFloat(_valueId, part.BlockValue || m == null
                                ? part.Value : m.GetFloat(_valueId));
                        r.SetPropertyBlock(_block);
                    }
                }
            }
            if (flash.Overlay != null)
            {
                // The material goes back to the pool while this Flash drops its reference.
                OverlayPool.Push(flash.Overlay);
                flash.Overlay = null;
            }
        }

        internal static void ReleaseAll()
        {
            foreach (KeyValuePair<Character, Flash> kv in Flashes)
            {
                // Each flash is ended on its own, so one failure does not stop the rest from being
                // restored.
                try { End(kv.Value); }
                catch (System.Exception) { }
            }
            Flashes.Clear();
        }
    }
}
