/*
 * Recolours the local player's equipped items of high enough quality with a rainbow that cycles
 * over time, once per frame. Update picks one colour from the palette by time, then Apply pushes
 * it into the held and back-slot items read from VisEquipment through Harmony field references,
 * and into items registered through RegisterExtra. Apply whitens the particle systems' own colours
 * and replaces each particle material's main texture with a generated glow, plus an additive
 * shader when one is found. It then writes a luminance-normalised emission, the tint, light
 * colours and melee trail colours. The emission is divided by the emission map's colour, which is
 * sampled once and cached in static state, with configured values as the fallback; Awake must run
 * before Update because every path reads the config entries it binds.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace RainbowGear
{
    [BepInPlugin(Guid, Name, Version)]
    public class RainbowGearPlugin : BaseUnityPlugin
    {
        public const string Guid = "obsavan.valheim.rainbowgear";
        public const string Name = "RainbowGear";
        public const string Version = "1.14.2";

        /// <summary>
        /// Set in Awake so the static helpers can log; they would throw if called before Awake.
        /// </summary>
        private static ManualLogSource _log;

        // 1 - General
        private static ConfigEntry<bool> _enabled;
        /// <summary>
        /// Compared with the item quality read from VisEquipment; Apply skips anything below it.
        /// </summary>
        private static ConfigEntry<int> _minQuality;

        // 2 - Rainbow
        private static ConfigEntry<float> _cycleSpeed;
        private static ConfigEntry<float> _saturation;
        private static ConfigEntry<float> _mapRed;
        private static ConfigEntry<float> _mapGreen;
        private static ConfigEntry<float> _mapBlue;
        private static ConfigEntry<float> _targetLuminance;
        private static ConfigEntry<float> _maxEmission;
        private static ConfigEntry<bool> _hueCompensation;
        private static ConfigEntry<float> _hueStrength;
        /// <summary>
        /// Once true, TrySampleMap never samples again and ResolveMap ignores the
        /// MapRed/MapGreen/MapBlue settings.
        /// </summary>
        private static bool _mapSampled;
        /// <summary>
        /// Makes the "no _EmissionMap" message appear at most once, even though sampling is retried
        /// for every material until one succeeds.
        /// </summary>
        private static bool _mapSampleLogged;
        /// <summary>
        /// Averaged map colour scaled so its brightest channel is 1; only meaningful after
        /// _mapSampled is set.
        /// </summary>
        private static Color _sampledMap = Color.white;

        /// <summary>
        /// Found at most once; _additiveSearched stops repeated Shader.Find calls when no shader
        /// matches.
        /// </summary>
        private static Shader _additiveShader;
        private static bool _additiveSearched;
        private static Texture2D _whiteGlow;

        /// <summary>
        /// Multiplies the emission after the MaxEmission clamp, so the final channel can exceed
        /// MaxEmission when above 1.
        /// </summary>
        private static ConfigEntry<float> _brightness;

        // VisEquipment instance fields
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightInstance =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> LeftInstance =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_leftItemInstance");
        /// <summary>
        /// Quality values that Apply compares with MinQuality for the matching instance.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, int> RightQuality =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_rightItemQuality");
        private static readonly AccessTools.FieldRef<VisEquipment, int> LeftQuality =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_leftItemQuality");
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightBackInstance =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightBackItemInstance");
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> LeftBackInstance =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_leftBackItemInstance");
        private static readonly AccessTools.FieldRef<VisEquipment, int> RightBackQuality =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_rightBackItemQuality");
        private static readonly AccessTools.FieldRef<VisEquipment, int> LeftBackQuality =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_leftBackItemQuality");

        // MeleeWeaponTrail keeps its colours in a private array
        private static readonly AccessTools.FieldRef<MeleeWeaponTrail, Color[]> TrailColors =
            AccessTools.FieldRefAccess<MeleeWeaponTrail, Color[]>("_colors");

        // Extra equipped items that are not part of VisEquipment, registered from outside.
        // They bypass the quality gate.
        private static readonly List<GameObject> ExtraItems = new List<GameObject>();
        /// <summary>
        /// Ignores null and items already listed, so registering the same object twice applies the
        /// colour once per frame; destroyed items are removed later by Update.
        /// </summary>
        public static void RegisterExtra(GameObject item)
        {
            if (item != null && !ExtraItems.Contains(item))
            {
                ExtraItems.Add(item);
            }
        }

        private static Gradient _whiteGradient;

        /// <summary>
        /// Built lazily on first use and then shared: white throughout, alpha fading from 1 at
        /// birth to 0 at end of life.
        /// </summary>
        private static Gradient WhiteGradient
        {
            get
            {
                if (_whiteGradient == null)
                {
                    _whiteGradient = new Gradient();
                    _whiteGradient.SetKeys(
                        new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                        new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
                }
                return _whiteGradient;
            }
        }

        // Valheim-palette rainbow: deep red -> orange -> yellow -> mint -> teal -> blue -> purple -> magenta
        private static readonly Color[] Palette =
        {
            new Color(1.00f, 0.15f, 0.18f),
            new Color(1.00f, 0.24f, 0.10f),
            new Color(1.00f, 0.32f, 0.12f),
            new Color(1.00f, 0.42f, 0.10f),
            new Color(1.00f, 0.52f, 0.10f),
            new Color(1.00f, 0.62f, 0.14f),
            new Color(1.00f, 0.72f, 0.18f),
            new Color(1.00f, 0.80f, 0.22f),
            new Color(1.00f, 0.90f, 0.30f),
            new Color(0.85f, 0.98f, 0.30f),
            new Color(0.62f, 1.00f, 0.34f),
            new Color(0.42f, 1.00f, 0.42f),
            new Color(0.22f, 0.95f, 0.68f),
            new Color(0.10f, 0.90f, 0.92f),
            new Color(0.15f, 0.68f, 1.00f),
            new Color(0.20f, 0.46f, 1.00f),
            new Color(0.30f, 0.32f, 1.00f),
            new Color(0.50f, 0.25f, 1.00f),
            new Color(0.72f, 0.26f, 0.98f),
            new Color(0.90f, 0.28f, 0.90f),
            new Color(1.00f, 0.32f, 0.72f)
        };

        /// <summary>
        /// Binds every config entry used by the per-frame code; the AcceptableValueRange limits
        /// keep, for example, CycleSpeed between 0.02 and 3 cycles per second.
        /// </summary>
        private void Awake()
        {
            _log = Logger;

            _enabled = Config.Bind("1 - General", "Enabled", true, "Turn the plugin on or off.");
            // Default 26 means an item must reach quality 26 or more for the effect.
            _minQuality = Config.Bind("1 - General", "MinQuality", 26,
                new ConfigDescription("Only items with quality >= this value get the effect (26 = above 25).", new AcceptableValueRange<int>(1, 100)));
            _cycleSpeed = Config.Bind("2 - Rainbow", "CycleSpeed", 0.5f, new ConfigDescription(
                "Full colour cycles per second.", new AcceptableValueRange<float>(0.02f, 3f)));
            _saturation = Config.Bind("2 - Rainbow", "Saturation", 0.65f,
                new ConfigDescription("0 = white, 1 = vivid rainbow.", new AcceptableValueRange<float>(0f, 1f)));
            _mapRed = Config.Bind("2 - Rainbow", "MapRed", 0.08f, new ConfigDescription(
                "Approximate red content of the glow's emission map, used for luminance normalisation.", new AcceptableValueRange<float>(0f, 1f)));
            _mapGreen = Config.Bind("2 - Rainbow", "MapGreen", 1f, new ConfigDescription(
                "Approximate green content of the emission map.", new AcceptableValueRange<float>(0f, 1f)));
            _mapBlue = Config.Bind("2 - Rainbow", "MapBlue", 0.12f, new ConfigDescription(
                "Approximate blue content of the emission map.", new AcceptableValueRange<float>(0f, 1f)));
            _targetLuminance = Config.Bind("2 - Rainbow", "TargetLuminance", 0.55f, new ConfigDescription(
                "Perceived brightness every hue is normalised to.", new AcceptableValueRange<float>(0.1f, 2f)));
            _maxEmission = Config.Bind("2 - Rainbow", "MaxEmission", 20f, new ConfigDescription(
                "Upper limit for a single emission channel (HDR).", new AcceptableValueRange<float>(1f, 64f)));
            _hueCompensation = Config.Bind("2 - Rainbow", "HueCompensation", true,
                "Lift the hues that tone mapping renders dimmer (measured: red-orange and cyan-blue).");
            _hueStrength = Config.Bind("2 - Rainbow", "HueCompensationStrength", 1f, new ConfigDescription(
                "How strongly the hue compensation is applied.", new AcceptableValueRange<float>(0f, 2f)));
            _brightness = Config.Bind("2 - Rainbow", "Brightness", 1f,
                new ConfigDescription("Overall emission multiplier. Keep at 1 to preserve the vanilla halo.", new AcceptableValueRange<float>(0.3f, 2f)));

            Logger.LogInfo(Name + " " + Version + " loaded.");
        }

        // Per-hue gain for tone-mapping compensation (index = hue in 1/12 steps starting at red).
        private static readonly float[] HueGainTable = { 1.50f, 1.45f, 1.20f, 0.85f, 0.90f, 1.30f, 1.45f, 1.40f, 1.30f, 1.25f, 1.30f, 1.45f };

        /// <summary>
        /// Runs once per frame and does nothing until the plugin is enabled and a local player with
        /// a VisEquipment exists.
        /// </summary>
        private void Update()
        {
            if (!_enabled.Value)
            {
                return;
            }
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            VisEquipment vis = player.GetComponent<VisEquipment>();
            if (vis == null)
            {
                return;
            }
            // One colour per frame is shared by all slots; with CycleSpeed 0.5 at 3 seconds, 1.5
            // wraps to 0.5, so a full cycle takes 2 seconds.
            Color color = SamplePalette(Mathf.Repeat(Time.time * _cycleSpeed.Value, 1f));
            Apply(RightInstance(vis), RightQuality(vis), color);
            Apply(LeftInstance(vis), LeftQuality(vis), color);
            // Back slots.
            Apply(RightBackInstance(vis), RightBackQuality(vis), color);
            Apply(LeftBackInstance(vis), LeftBackQuality(vis), color);
            // Extra items registered outside VisEquipment.
            for (int i = ExtraItems.Count - 1; i >= 0; i--)
            {
                GameObject extra = ExtraItems[i];
                // Destroyed GameObjects compare equal to null in Unity, so they are pruned here;
                // walking backwards keeps RemoveAt from skipping the next entry.
                if (extra == null)
                {
                    ExtraItems.RemoveAt(i);
                    continue;
                }
                // int.MaxValue always passes the MinQuality check, so registered extras are never
                // gated by quality.
                Apply(extra, int.MaxValue, color);
            }
        }

        // Sample the material's emission map once and derive the normalisation from it
        // instead of from the configured map values.
        private static void TrySampleMap(Material material)
        {
            // Cheap early exit; callers may invoke this for every particle material every frame.
            if (_mapSampled)
            {
                return;
            }
            Texture map = material.GetTexture("_EmissionMap");
            if (map == null)
            {
                if (!_mapSampleLogged)
                {
                    _mapSampleLogged = true;
                    _log.LogInfo("[RainbowGear] material '" + material.name + "' has no _EmissionMap; using configured map values.");
                }
                return;
            }
            RenderTexture rt = null;
            RenderTexture prev = RenderTexture.active;
            try
            {
                // Blitting into a 32x32 linear target downsamples the map so ReadPixels has only
                // 1024 pixels to average.
                rt = RenderTexture.GetTemporary(32, 32, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
                Graphics.Blit(map, rt);
                RenderTexture.active = rt;
                Texture2D small = new Texture2D(32, 32, TextureFormat.RGBA32, false);
                small.ReadPixels(new Rect(0, 0, 32, 32), 0, 0);
                small.Apply();
                Color32[] px = small.GetPixels32();
                float r = 0f, g = 0f, b = 0f;
                foreach (Color32 c in px) { r += c.r; g += c.g; b += c.b; }
                // Mathf.Max guards against division by zero; dividing by n*255 turns byte sums
                // into 0–1 averages.
                int n = Mathf.Max(1, px.Length);
                r /= n * 255f; g /= n * 255f; b /= n * 255f;
                // Normalising by the peak keeps only the channel ratios, e.g. an average of (0.05,
                // 0.5, 0.06) becomes (0.1, 1, 0.12).
                float peak = Mathf.Max(r, Mathf.Max(g, b));
                // A near-black map (peak 0.02 or less) is not accepted, so _mapSampled stays false
                // and the next material is tried.
                if (peak > 0.02f)
                {
                    _sampledMap = new Color(r / peak, g / peak, b / peak);
                    _mapSampled = true;
                    _log.LogInfo(string.Format("[RainbowGear] emission map sampled: R={0:F2} G={1:F2} B={2:F2}", _sampledMap.r, _sampledMap.g, _sampledMap.b));
                }
                Destroy(small);
            }
            catch (System.Exception e)
            {
                _log.LogDebug("[RainbowGear] emission map sampling failed: " + e.Message);
            }
            finally
            {
                // Restoring the previous active target and releasing the temporary runs on success
                // and on failure alike.
                RenderTexture.active = prev;
                if (rt != null) RenderTexture.ReleaseTemporary(rt);
            }
        }

        /// <summary>
        /// Picks the divisor for ComputeEmission: the sampled map if available, white when the
        /// material has no emission map, otherwise the configured map colour.
        /// </summary>
        private static Color ResolveMap(Material material)
        {
            if (_mapSampled)
            {
                return _sampledMap;
            }
            Texture map = material.HasProperty("_EmissionMap") ? material.GetTexture("_EmissionMap") : null;
            if (map == null)
            {
                // White makes the division in ComputeEmission a no-op, since there is no map to
                // compensate for.
                return Color.white;
            }
            return new Color(_mapRed.Value, _mapGreen.Value, _mapBlue.Value);
        }

        // Normalise the emitted colour so its perceived luminance equals TargetLuminance, divided by
        // the emission map's colour. Keeps the colour ratios so the emission stays a real rainbow.
        private static Color ComputeEmission(Color color, Color map)
        {
            // Rec. 709 luminance weights, which sum to 1, so pure white gives lum = 1.
            float lum = 0.2126f * color.r + 0.7152f * color.g + 0.0722f * color.b;
            // The 0.05 floor stops very dark colours from producing a huge scale; white at the
            // default TargetLuminance gives scale 0.55.
            float scale = _targetLuminance.Value / Mathf.Max(lum, 0.05f);
            // With white, the default map (0.08, 1, 0.12) and scale 0.55, the channels come out
            // near 6.9, 0.55 and 4.6; a zero map channel is floored at 0.02 and the result is
            // capped at MaxEmission.
            Color c = new Color(
                Mathf.Min((color.r / Mathf.Max(map.r, 0.02f)) * scale, _maxEmission.Value) * _brightness.Value,
                Mathf.Min((color.g / Mathf.Max(map.g, 0.02f)) * scale, _maxEmission.Value) * _brightness.Value,
                Mathf.Min((color.b / Mathf.Max(map.b, 0.02f)) * scale, _maxEmission.Value) * _brightness.Value,
                1f);
            if (_hueCompensation.Value)
            {
                // The gain is taken from the undivided colour's hue, so the map correction does
                // not affect which table entry applies.
                float gain = HueGain(color);
                c = new Color(c.r * gain, c.g * gain, c.b * gain, 1f);
            }
            return c;
        }

        /// <summary>
        /// Linearly interpolates HueGainTable around the colour wheel and blends the result towards
        /// 1 by HueCompensationStrength.
        /// </summary>
        private static float HueGain(Color c)
        {
            Color.RGBToHSV(c, out float hue, out _, out _);
            float pos = hue * HueGainTable.Length;
            // Hue 0.5 gives pos 6, so entries 6 and 7 with fraction 0 yield 1.45; modulo wraps the
            // last entry back to the first.
            int i0 = Mathf.FloorToInt(pos) % HueGainTable.Length;
            int i1 = (i0 + 1) % HueGainTable.Length;
            float g = Mathf.Lerp(HueGainTable[i0], HueGainTable[i1], pos - Mathf.Floor(pos));
            // Strength 0 returns 1 (no change), 1 returns the table value, and 2 doubles its
            // deviation from 1.
            return Mathf.Lerp(1f, g, _hueStrength.Value);
        }

        /// <summary>
        /// Maps t in [0,1) across the 21 palette entries; t = 0.5 gives 10.5, halfway between
        /// entries 10 and 11, and t near 1 blends the last entry back into the first.
        /// </summary>
        private static Color SamplePalette(float t)
        {
            t = Mathf.Repeat(t, 1f) * Palette.Length;
            int i0 = Mathf.FloorToInt(t) % Palette.Length;
            int i1 = (i0 + 1) % Palette.Length;
            Color vivid = Color.Lerp(Palette[i0], Palette[i1], t - Mathf.Floor(t));
            // Saturation 0 gives white and 1 gives the palette colour; the default 0.65 keeps 35 %
            // white.
            return Color.Lerp(Color.white, vivid, _saturation.Value);
        }

        /// <summary>
        /// Recolours one item; null items or those below MinQuality are left untouched.
        /// </summary>
        private static void Apply(GameObject item, int quality, Color color)
        {
            if (item == null || quality < _minQuality.Value)
            {
                return;
            }
            // Particle colours are whitened first so the material colours set below are the only
            // source of hue.
            NeutraliseParticles(item);

            // 1) Particle materials: emission scaled so its perceived luminance is constant.
            foreach (ParticleSystemRenderer psr in item.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                if (psr == null) continue;
                Material mat = psr.material;
                if (mat == null) continue;
                // Runs before the _additiveShader check below because it is where the shader
                // search happens.
                EnsureNeutralMainTex(mat);
                if (!_mapSampled)
                {
                    TrySampleMap(mat);
                }
                Color map = ResolveMap(mat);
                Color emission = ComputeEmission(color, map);
                // HasProperty guards let shaders without these properties pass through without
                // errors.
                if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", emission);
                // _Color gets the unnormalised rainbow colour, while the emission gets the
                // luminance-normalised one.
                if (mat.HasProperty("_Color")) mat.SetColor("_Color", color);
                // Additive shader: tint with the rainbow colour
                if (_additiveShader != null && mat.HasProperty("_TintColor"))
                {
                    // Uses the plain colour times Brightness, without luminance normalisation or
                    // hue compensation.
                    mat.SetColor("_TintColor", new Color(color.r * _brightness.Value, color.g * _brightness.Value, color.b * _brightness.Value, 1f));
                }
            }
            // 2) Real lights in the appearance carry the colour too
            foreach (Light light in item.GetComponentsInChildren<Light>(true))
            {
                // Lights get the raw colour with no brightness scaling.
                if (light != null) light.color = color;
            }
            // 3) Melee weapon trails: rainbow-tint their colours while keeping the original transparency.
            foreach (MeleeWeaponTrail trail in item.GetComponentsInChildren<MeleeWeaponTrail>(true))
            {
                if (trail == null) continue;
                // The field reference gives the trail's own array, so writing its elements changes
                // the colours the trail uses.
                Color[] baked = TrailColors(trail);
                if (baked != null)
                {
                    for (int i = 0; i < baked.Length; i++)
                    {
                        // Keeps each entry's alpha so the trail's fade-out shape is unchanged.
                        baked[i] = new Color(color.r, color.g, color.b, baked[i].a);
                    }
                }
            }
        }

        // Force the particles' own start colour and colour over lifetime to white so only the
        // material colours drive the hue.
        private static void NeutraliseParticles(GameObject item)
        {
            // Includes inactive children, so particles that start later are already neutral.
            foreach (ParticleSystem ps in item.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (ps == null) continue;
                ParticleSystem.MainModule main = ps.main;
                // Keeps the start alpha; only RGB is forced to white.
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 1f, 1f, main.startColor.color.a));
                ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
                if (col.enabled)
                {
                    // Only replaced when the module is enabled, so disabled colour-over-lifetime
                    // stays off.
                    col.color = new ParticleSystem.MinMaxGradient(WhiteGradient);
                }
            }
        }

        // Replace _MainTex with a generated soft white dot and switch the material to an
        // additive particle shader when one is found.
        private static void EnsureNeutralMainTex(Material material)
        {
            // Materials without _MainTex are left entirely unchanged, including their shader.
            if (!material.HasProperty("_MainTex")) return;
            if (_whiteGlow == null)
            {
                // The glow texture is generated once and shared by every material.
                _whiteGlow = MakeWhiteGlow();
            }
            if (_whiteGlow != null)
            {
                material.SetTexture("_MainTex", _whiteGlow);
            }
            // Searches the listed additive shader names in order and logs the outcome once.
            if (_additiveShader == null && !_additiveSearched)
            {
                _additiveSearched = true;
                _additiveShader = Shader.Find("Legacy Shaders/Particles/Additive")
                    ?? Shader.Find("Particles/Additive")
                    ?? Shader.Find("Mobile/Particles/Additive");
                _log.LogInfo(_additiveShader != null
                    ? "[RainbowGear] additive particle shader found: " + _additiveShader.name
                    : "[RainbowGear] no additive particle shader found; keeping the vanilla shader.");
            }
            // The shader is swapped after the texture is set, and only when it differs, so
            // repeated frames do not reassign it.
            if (_additiveShader != null && material.shader != _additiveShader)
            {
                material.shader = _additiveShader;
            }
        }

        /// <summary>
        /// Builds a 128x128 radial dot whose RGB equals its alpha, usable as a soft additive
        /// sprite.
        /// </summary>
        private static Texture2D MakeWhiteGlow()
        {
            Texture2D tex = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            float mid = 63.5f;
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    float d = Vector2.Distance(new Vector2(x, y), new Vector2(mid, mid)) / mid;
                    // Alpha reaches 0 at 35 % of the half-width (about 22 pixels from the centre);
                    // d = 0.175 gives 0.5, and the 1.5 power below lowers that to about 0.35.
                    float a = Mathf.Clamp01((0.35f - d) / 0.35f);
                    a = Mathf.Pow(a, 1.5f);
                    tex.SetPixel(x, y, new Color(a, a, a, a));
                }
            }
            tex.Apply();
            return tex;
        }
    }
}
