// The start: the loader's part (RainbowGearPlugin added to a GameObject, so that its Awake runs) and the game's
// part (a local player whose items glow), and no more; then four frames of the plugin, a quarter of a second of
// game time apart, printing the colours that it leaves on each item.
// Each argument is the quality of an item in the right hand, the left hand, the right back and the left back.
using System;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using RainbowGear;
using UnityEngine;

public static class Program
{
    public static readonly Color StartColor = new Color(0.3f, 0.9f, 0.4f, 0.8f);
    public static readonly Color MapColor = new Color(0.2f, 0.8f, 0.4f);
    public static readonly string[] Slots = { "right hand", "left hand", "right back", "left back" };
    private static readonly string[] SlotFields = { "m_rightItem", "m_leftItem", "m_rightBackItem", "m_leftBackItem" };
    public static readonly AccessTools.FieldRef<MeleeWeaponTrail, Color[]> TrailColors =
        AccessTools.FieldRefAccess<MeleeWeaponTrail, Color[]>("_colors");

    public static void Main(string[] args)
    {
        GameObject loader = Load();
        VisEquipment vis = SpawnPlayer();
        var items = args.Select(int.Parse)
            .Select((quality, slot) => (quality, item: Equip(vis, slot, MakeItem(Slots[slot], MapColor), quality)))
            .ToList();
        GameObject extra = MakeItem("extra", null);
        RainbowGearPlugin.RegisterExtra(extra);
        items.Add((1, extra));
        for (int frame = 0; frame < 4; frame++)
        {
            Frame(loader, frame * 0.25f);
            Console.WriteLine("time " + Time.time.ToString("F2", CultureInfo.InvariantCulture));
            foreach (var (quality, item) in items)
            {
                Material material = item.GetComponentsInChildren<ParticleSystemRenderer>(true)[0].material;
                Console.WriteLine("  {0,-10} quality {1,3}: emission {2} color {3} tint {4} light {5} trail {6} start {7}",
                    item.name, quality, material.GetColor("_EmissionColor"), material.GetColor("_Color"),
                    material.GetColor("_TintColor"), item.GetComponentsInChildren<Light>(true)[0].color,
                    TrailColors(item.GetComponentsInChildren<MeleeWeaponTrail>(true)[0])[0],
                    item.GetComponentsInChildren<ParticleSystem>(true)[0].main.startColor.color);
            }
        }
    }

    /// <summary>
    /// The loader's part: the plugin is added to a GameObject, which runs its Awake.
    /// </summary>
    public static GameObject Load()
    {
        GameObject loader = new GameObject("BepInEx_Manager");
        loader.AddComponent<RainbowGearPlugin>();
        return loader;
    }

    /// <summary>
    /// The game's part: its additive particle shader, and the local player with its VisEquipment.
    /// </summary>
    public static VisEquipment SpawnPlayer()
    {
        new Shader("Legacy Shaders/Particles/Additive");
        GameObject player = new GameObject("Player");
        Player.m_localPlayer = player.AddComponent<Player>();
        return player.AddComponent<VisEquipment>();
    }

    public static GameObject Equip(VisEquipment vis, int slot, GameObject item, int quality)
    {
        AccessTools.FieldRefAccess<VisEquipment, GameObject>(SlotFields[slot] + "Instance")(vis) = item;
        AccessTools.FieldRefAccess<VisEquipment, int>(SlotFields[slot] + "Quality")(vis) = quality;
        return item;
    }

    /// <summary>
    /// An item whose child effect object has particles, a particle material (with an emission map filled with
    /// the given colour, or none), a light and a melee weapon trail.
    /// </summary>
    public static GameObject MakeItem(string name, Color? map)
    {
        GameObject item = new GameObject(name);
        GameObject effect = new GameObject(name + " glow");
        effect.transform.SetParent(item.transform);
        ParticleSystem particles = effect.AddComponent<ParticleSystem>();
        ParticleSystem.MainModule main = particles.main;
        main.startColor = new ParticleSystem.MinMaxGradient(StartColor);
        ParticleSystem.ColorOverLifetimeModule overLifetime = particles.colorOverLifetime;
        overLifetime.enabled = true;
        overLifetime.color = new ParticleSystem.MinMaxGradient(StartColor);
        Material material = new Material(new Shader("Particles/Standard Unlit")) { name = name + " glow" };
        material.SetTexture("_MainTex", new Texture2D(4, 4, TextureFormat.RGBA32, false));
        foreach (string property in new[] { "_Color", "_EmissionColor", "_TintColor" })
        {
            material.SetColor(property, StartColor);
        }
        if (map != null)
        {
            Texture2D texture = new Texture2D(8, 8, TextureFormat.RGBA32, false);
            for (int i = 0; i < 64; i++) texture.SetPixel(i % 8, i / 8, map.Value);
            material.SetTexture("_EmissionMap", texture);
        }
        effect.AddComponent<ParticleSystemRenderer>().material = material;
        effect.AddComponent<Light>().color = StartColor;
        TrailColors(effect.AddComponent<MeleeWeaponTrail>()) =
            new[] { 1f, 0.5f, 0f }.Select(alpha => new Color(StartColor.r, StartColor.g, StartColor.b, alpha)).ToArray();
        return item;
    }

    public static void Frame(GameObject loader, float time)
    {
        Time.time = time;
        loader.SendMessage("Update");
    }
}
