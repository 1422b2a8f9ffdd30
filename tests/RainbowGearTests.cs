/*
 * Runs the plugin through the example host and checks the settings file and log it writes, and the
 * colours, textures, shader and particle settings it leaves on equipped and registered items.
 * Every test starts the plugin through Load, which resets its static state, rewrites the settings
 * file and captures the console; it then equips items with Program and runs frames at set times.
 * Expected colours are rebuilt by Emission and HueGain from the plugin's defaults and compared per
 * channel by AssertColor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using RainbowGear;
using UnityEngine;
using Xunit;

// The plugin keeps static state, so the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class RainbowGearTests
{
    /// <summary>
    /// The same path the BepInEx stub builds from the plugin's GUID, relative to the working
    /// directory; Load deletes or rewrites it before each start.
    /// </summary>
    private const string ConfigPath = "BepInEx/config/obsavan.valheim.rainbowgear.cfg";
    /// <summary>
    /// Dividing (0.2, 0.8, 0.4) by its green of 0.8 gives (0.25, 1, 0.5), the values the sampling
    /// test expects in the log.
    /// </summary>
    private static readonly Color SampledMap = new Color(0.25f, 1f, 0.5f); // Program.MapColor over its green
    /// <summary>
    /// Holds the console output of the latest Load only, so log assertions never see an earlier
    /// test's lines.
    /// </summary>
    private static StringWriter _log;

    // The rainbow at time 0.5 and the default 0.5 cycles a second: phase 0.25, 5.25 of the 21 palette
    // entries, so a quarter of the way from entry 5 to entry 6, then 65% of that and 35% white.
    private static readonly Color Rainbow = Color.Lerp(Color.white,
        Color.Lerp(new Color(1.00f, 0.62f, 0.14f), new Color(1.00f, 0.72f, 0.18f), 0.25f), 0.65f);

    [Fact]
    public void Load_WritesTheSettingsAtTheirDefaultsAndLogs()
    {
        Load(null);
        string[] lines = File.ReadAllLines(ConfigPath);
        // Blank and '#' lines are dropped, so only headers and Key = value lines are compared, in
        // the order the plugin binds its settings.
        Assert.Equal(new[]
        {
            "[1 - General]", "Enabled = true", "MinQuality = 26", "[2 - Rainbow]", "CycleSpeed = 0.5", "Saturation = 0.65",
            "MapRed = 0.08", "MapGreen = 1", "MapBlue = 0.12", "TargetLuminance = 0.55", "MaxEmission = 20",
            "HueCompensation = true", "HueCompensationStrength = 1", "Brightness = 1"
        }, lines.Where(line => line != "" && !line.StartsWith("#")));
        Assert.Contains("[Info   :RainbowGear] RainbowGear 1.14.2 loaded.", _log.ToString());
    }

    [Fact]
    public void RainbowGear_RecoloursTheItemsOfHighQualityOnly()
    {
        GameObject loader = Load(null);
        VisEquipment vis = Program.SpawnPlayer();
        // Quality 26 equals the default MinQuality and 25 is one below it, so the pair checks that
        // the threshold is inclusive.
        GameObject high = Program.Equip(vis, 3, Program.MakeItem("high", Program.MapColor), 26);
        GameObject low = Program.Equip(vis, 0, Program.MakeItem("low", Program.MapColor), 25);
        Program.Frame(loader, 0.5f);

        Material material = MaterialOf(high);
        AssertColor(Rainbow, material.GetColor("_Color"));
        AssertColor(Emission(Rainbow, SampledMap, HueGain(Rainbow, 1f)), material.GetColor("_EmissionColor"));
        AssertColor(Rainbow, material.GetColor("_TintColor"));
        Assert.Equal("Legacy Shaders/Particles/Additive", material.shader.name);
        Color32[] dot = ((Texture2D)material.GetTexture("_MainTex")).GetPixels32();
        Assert.Equal(128 * 128, dot.Length);
        Assert.Equal(0, dot[0].a);
        // Index 64*128+64 is the centre pixel and index 0 the bottom-left corner: the replacement
        // texture is bright at its centre and clear at the corner, with alpha following red.
        Assert.True(dot[64 * 128 + 64].r > 200 && dot[64 * 128 + 64].a == dot[64 * 128 + 64].r);
        AssertColor(Rainbow, high.GetComponentsInChildren<Light>(true)[0].color);
        Color[] trail = TrailOf(high);
        for (int i = 0; i < trail.Length; i++)
        {
            AssertColor(new Color(Rainbow.r, Rainbow.g, Rainbow.b, new[] { 1f, 0.5f, 0f }[i]), trail[i]);
        }
        ParticleSystem particles = high.GetComponentsInChildren<ParticleSystem>(true)[0];
        AssertColor(new Color(1f, 1f, 1f, Program.StartColor.a), particles.main.startColor.color);
        Gradient overLifetime = particles.colorOverLifetime.color.gradient;
        Assert.All(overLifetime.colorKeys, key => AssertColor(Color.white, key.color));
        Assert.Equal(new[] { (1f, 0f), (0f, 1f) }, overLifetime.alphaKeys.Select(key => (key.alpha, key.time)));

        Assert.Equal(Program.StartColor, MaterialOf(low).GetColor("_Color"));
        Assert.Equal(Program.StartColor, low.GetComponentsInChildren<Light>(true)[0].color);

        Program.Frame(loader, 0.75f);
        Assert.NotEqual(Rainbow, MaterialOf(high).GetColor("_Color"));
    }

    [Fact]
    public void EmissionMapSampling_TheFirstMapReplacesTheConfiguredMapForEveryMaterial()
    {
        GameObject loader = Load("[2 - Rainbow]\nHueCompensation = false");
        VisEquipment vis = Program.SpawnPlayer();
        Program.Equip(vis, 0, Program.MakeItem("first", Program.MapColor), 30);
        GameObject second = Program.Equip(vis, 1, Program.MakeItem("second", new Color(0.8f, 0.4f, 0.2f)), 30);
        Program.Frame(loader, 0.5f);

        // The second item's own map (0.8, 0.4, 0.2) is not used: its emission is computed from the
        // first item's sample, and the log holds exactly one line for that sample.
        AssertColor(Emission(Rainbow, SampledMap, 1f), MaterialOf(second).GetColor("_EmissionColor"));
        Assert.Single(_log.ToString().Split('\n'), line => line.Contains("emission map sampled: R=0.25 G=1.00 B=0.50"));
    }

    [Fact]
    public void RegisterExtra_RecoloursAnyQualityOnceAndDropsItWhenDestroyed()
    {
        GameObject loader = Load(null);
        Program.SpawnPlayer();
        GameObject extra = Program.MakeItem("extra", Program.MapColor);
        RainbowGearPlugin.RegisterExtra(extra);
        // A second registration of the same object still leaves a single entry in the list.
        RainbowGearPlugin.RegisterExtra(extra);
        Program.Frame(loader, 0.5f);

        AssertColor(Rainbow, MaterialOf(extra).GetColor("_Color"));
        Assert.Single(ExtraItems);
        // Destroy makes the object compare equal to null, and the next frame removes it from the
        // list.
        UnityEngine.Object.Destroy(extra);
        Program.Frame(loader, 0.75f);
        Assert.Empty(ExtraItems);
    }

    [Fact]
    public void OnOff_NothingChangesWhenDisabledOrWithoutPlayerOrVisEquipment()
    {
        GameObject loader = Load("[1 - General]\nEnabled = false");
        GameObject item = Program.Equip(Program.SpawnPlayer(), 0, Program.MakeItem("item", Program.MapColor), 30);
        RainbowGearPlugin.RegisterExtra(item);
        Program.Frame(loader, 0.5f);
        Assert.Equal(Program.StartColor, MaterialOf(item).GetColor("_Color"));

        loader = Load(null);
        // Load emptied the extra list, so the item is registered again for the enabled run.
        RainbowGearPlugin.RegisterExtra(item);
        // The frames run first with no local player, then with a player lacking VisEquipment; in
        // both, even the registered extra item keeps its start colour.
        Player.m_localPlayer = null;
        Program.Frame(loader, 0.5f);
        Player.m_localPlayer = new GameObject("no equipment").AddComponent<Player>();
        Program.Frame(loader, 0.5f);
        Assert.Equal(Program.StartColor, MaterialOf(item).GetColor("_Color"));
    }

    [Fact]
    public void Emission_ClampsBeforeBrightnessAndScalesTheHueCompensation()
    {
        foreach ((string settings, float gain) in new[]
        {
            ("HueCompensation = false", 1f),
            ("HueCompensationStrength = 0.5", HueGain(Rainbow, 0.5f))
        })
        {
            // With MaxEmission 1 and Brightness 2 the red channel, 1 / 0.25 × about 0.69 ≈ 2.8, is
            // capped at 1 before doubling, giving 2 × gain.
            GameObject loader = Load("[2 - Rainbow]\nMaxEmission = 1\nBrightness = 2\n" + settings);
            GameObject item = Program.Equip(Program.SpawnPlayer(), 0, Program.MakeItem("item", Program.MapColor), 30);
            Program.Frame(loader, 0.5f);
            Color emission = MaterialOf(item).GetColor("_EmissionColor");
            Assert.Equal(2f * gain, emission.r, 4);
            AssertColor(Emission(Rainbow, SampledMap, gain, 1f, 2f), emission);
            AssertColor(new Color(Rainbow.r * 2f, Rainbow.g * 2f, Rainbow.b * 2f), MaterialOf(item).GetColor("_TintColor"));
        }
    }

    [Fact]
    public void EmissionMap_NoMapIsNotRescaledAndANearlyBlackMapIsPassedOver()
    {
        GameObject loader = Load("[2 - Rainbow]\nHueCompensation = false");
        VisEquipment vis = Program.SpawnPlayer();
        GameObject noMap = Program.Equip(vis, 0, Program.MakeItem("no map", null), 30);
        GameObject black = Program.Equip(vis, 1, Program.MakeItem("black", new Color(0.01f, 0.01f, 0.01f)), 30);
        GameObject green = Program.Equip(vis, 2, Program.MakeItem("green", Program.MapColor), 30);
        Program.Frame(loader, 0.5f);

        // With no map the emission divides by white, so it is not rescaled; the nearly black map
        // gives way to the configured MapRed, MapGreen and MapBlue of 0.08, 1 and 0.12.
        AssertColor(Emission(Rainbow, Color.white, 1f), MaterialOf(noMap).GetColor("_EmissionColor"));
        AssertColor(Emission(Rainbow, new Color(0.08f, 1f, 0.12f), 1f), MaterialOf(black).GetColor("_EmissionColor"));
        AssertColor(Emission(Rainbow, SampledMap, 1f), MaterialOf(green).GetColor("_EmissionColor"));
        Assert.Contains("material 'no map glow' has no _EmissionMap", _log.ToString());
    }

    [Fact]
    public void Particles_DisabledColourOverLifetimeAndVanillaShaderStayWithoutAnAdditiveShader()
    {
        GameObject loader = Load(null);
        VisEquipment vis = Program.SpawnPlayer();
        // Destroying the registered shader makes Shader.Find return null, since a destroyed object
        // compares equal to null.
        UnityEngine.Object.Destroy(Shader.Find("Legacy Shaders/Particles/Additive"));
        GameObject item = Program.Equip(vis, 0, Program.MakeItem("item", Program.MapColor), 30);
        ParticleSystem.ColorOverLifetimeModule overLifetime = item.GetComponentsInChildren<ParticleSystem>(true)[0].colorOverLifetime;
        overLifetime.enabled = false;
        Program.Frame(loader, 0.5f);

        // The disabled colour-over-lifetime module keeps its colour, and the vanilla shader and
        // tint stay, while _Color still turns to Rainbow.
        Assert.Equal(Program.StartColor, overLifetime.color.color);
        Assert.Equal("Particles/Standard Unlit", MaterialOf(item).shader.name);
        Assert.Equal(Program.StartColor, MaterialOf(item).GetColor("_TintColor"));
        AssertColor(Rainbow, MaterialOf(item).GetColor("_Color"));
        Assert.Contains("no additive particle shader found; keeping the vanilla shader.", _log.ToString());
    }

    /// <summary>
    /// Reads the plugin's private static list of registered extra items by reflection, the same
    /// list Load clears.
    /// </summary>
    private static List<GameObject> ExtraItems => (List<GameObject>)typeof(RainbowGearPlugin)
        .GetField("ExtraItems", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

    /// <summary>
    /// Starts the plugin afresh, as the loader does, on a settings file that holds only the given lines (none
    /// when null), with the plugin's static state reset and its log captured.
    /// </summary>
    private static GameObject Load(string settings)
    {
        foreach (FieldInfo field in typeof(RainbowGearPlugin).GetFields(BindingFlags.NonPublic | BindingFlags.Static))
        {
            // Only fields that are not readonly are set to null; ExtraItems must be readonly, or
            // it would be null here and the Clear below would throw.
            if (!field.IsInitOnly) field.SetValue(null, null);
        }
        ExtraItems.Clear();
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        // Deleting the file makes the plugin write every setting at its default, unless the given
        // lines are written back below.
        File.Delete(ConfigPath);
        if (settings != null) File.WriteAllText(ConfigPath, settings);
        _log = new StringWriter();
        Console.SetOut(_log);
        return Program.Load();
    }

    // ComputeEmission at the default TargetLuminance of 0.55, with the hue gain handed in.
    private static Color Emission(Color color, Color map, float gain, float maxEmission = 20f, float brightness = 1f)
    {
        // Scale brings the colour's Rec. 709 luminance to 0.55, with luminance held at least 0.05;
        // for Rainbow, about 0.795, the scale is about 0.69.
        float scale = 0.55f / Math.Max(0.2126f * color.r + 0.7152f * color.g + 0.0722f * color.b, 0.05f);
        // Each channel is divided by its map value (at least 0.02), scaled, capped at maxEmission,
        // and only then multiplied by brightness and gain.
        float Channel(float value, float mapValue) =>
            Math.Min(value / Math.Max(mapValue, 0.02f) * scale, maxEmission) * brightness * gain;
        return new Color(Channel(color.r, map.r), Channel(color.g, map.g), Channel(color.b, map.b), 1f);
    }

    // HueGain: the gain table read at the colour's hue, in twelfths, then moved from 1 by the strength.
    private static float HueGain(Color color, float strength)
    {
        float[] table = { 1.50f, 1.45f, 1.20f, 0.85f, 0.90f, 1.30f, 1.45f, 1.40f, 1.30f, 1.25f, 1.30f, 1.45f };
        Color.RGBToHSV(color, out float hue, out _, out _);
        int i = (int)(hue * 12f);
        // The gain is interpolated linearly between neighbouring entries, wrapping from the last
        // to the first; Rainbow's hue of about 0.097 gives index 1 and gain 1.45 − 0.25 × 0.165 ≈
        // 1.409, or ≈ 1.204 at strength 0.5.
        float gain = table[i] + (table[(i + 1) % 12] - table[i]) * (hue * 12f - i);
        return 1f + (gain - 1f) * strength;
    }

    private static Material MaterialOf(GameObject item) => item.GetComponentsInChildren<ParticleSystemRenderer>(true)[0].material;

    private static Color[] TrailOf(GameObject item) =>
        Program.TrailColors(item.GetComponentsInChildren<MeleeWeaponTrail>(true)[0]);

    private static void AssertColor(Color expected, Color actual)
    {
        // Each channel must lie within 1e-4 of the expected value, which allows for float
        // rounding.
        Assert.True(Math.Abs(expected.r - actual.r) < 1e-4f && Math.Abs(expected.g - actual.g) < 1e-4f
            && Math.Abs(expected.b - actual.b) < 1e-4f && Math.Abs(expected.a - actual.a) < 1e-4f,
            "expected " + expected + ", got " + actual);
    }
}
