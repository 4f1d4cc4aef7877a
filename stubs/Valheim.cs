// Stand-in for Valheim, the game (its classes in the global namespace): characters with health,
// hits, blocks and stagger, the game camera, its floating damage texts, its menus, and a world
// built in one call. Not the game: only what TelneVia calls and patches, in the shapes it patches.
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.PostProcessing;

/// <summary>
/// Imitates the game's characters, hits, blocks, camera, damage texts, menus and world loading as
/// plain local objects. A hit goes straight from Damage or BlockAttack to the health field and to
/// DamageText, and World.Load builds the whole scene in one call.
/// </summary>
public struct ZDOID
{
    public long m_id;

    public ZDOID(long id) { m_id = id; }
}

public class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune }

    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier;
            m_chop *= multiplier; m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier;
            m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public bool m_ranged;
    public float m_backstabBonus = 1f;
    public ZDOID m_attacker;

    /// <summary>Chop and pickaxe damage only work on trees and rocks, so they are not counted.</summary>
    public float GetTotalDamage() => m_damage.m_damage + m_damage.m_blunt + m_damage.m_slash + m_damage.m_pierce +
        m_damage.m_fire + m_damage.m_frost + m_damage.m_lightning + m_damage.m_poison + m_damage.m_spirit;
}

public class Skills
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, Unarmed = 11 }
}

public class ItemDrop
{
    public class ItemData
    {
        public enum ItemType { None, OneHandedWeapon = 3, Bow = 4, Shield = 5, TwoHandedWeapon = 14, TwoHandedWeaponLeft = 22 }

        public class SharedData
        {
            public ItemType m_itemType;
            public Skills.SkillType m_skillType;
        }

        public SharedData m_shared = new SharedData();
    }
}

public class BaseAI : MonoBehaviour
{
    public bool m_alerted;

    public bool IsAlerted() => m_alerted;
}

public class CharacterAnimEvent : MonoBehaviour
{
    /// <summary>Seconds the animation still holds.</summary>
    public float m_pauseTimer;
    private float m_speed = 1f;
    private Animator m_animator;

    private void Awake() { m_animator = GetComponent<Animator>(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FreezeFrame(float delay)
    {
        if (m_animator == null) return;
        if (m_pauseTimer <= 0f) m_speed = m_animator.speed;
        m_pauseTimer = delay;
        m_animator.speed = 0.0001f;
    }

    private void Update()
    {
        if (m_pauseTimer <= 0f) return;
        m_pauseTimer -= Time.deltaTime;
        if (m_pauseTimer <= 0f && m_animator != null) m_animator.speed = m_speed;
    }
}

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();
    private static long s_nextId;

    internal float m_maxHealth = 100f;
    internal float m_health = 100f;
    public float m_height = 2f;
    public float m_staggerTime = 1f;
    private float m_staggerTimer;
    private readonly ZDOID m_zdoid = new ZDOID(++s_nextId);
    protected Animator m_animator;
    protected CharacterAnimEvent m_animEvent;

    private void Awake()
    {
        s_characters.Add(this);
        m_animator = GetComponentInChildren<Animator>();
        m_animEvent = GetComponentInChildren<CharacterAnimEvent>();
    }

    private void OnDestroy() { s_characters.Remove(this); }

    protected virtual void Update()
    {
        if (m_staggerTimer > 0f) m_staggerTimer -= Time.deltaTime;
    }

    public static List<Character> GetAllCharacters() => s_characters;
    public float GetHealth() => m_health;
    public float GetMaxHealth() => m_maxHealth;
    public bool IsDead() => m_health <= 0f;
    public bool IsStaggering() => m_staggerTimer > 0f;
    public bool IsPlayer() => this is Player;
    public ZDOID GetZDOID() => m_zdoid;
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
    public Vector3 GetTopPoint() => transform.position + Vector3.up * m_height;

    public void Stagger() { m_staggerTimer = m_staggerTime; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        ApplyDamage(hit, true, true, HitData.DamageModifier.Normal);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod)
    {
        float total = hit.GetTotalDamage();
        m_health = Mathf.Max(0f, m_health - total);
        if (showDamageText && DamageText.instance != null)
            DamageText.instance.ShowText(mod, hit.m_point, total, this == Player.m_localPlayer);
    }

    /// <summary>The attacker's own short freeze when its melee hit lands.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FreezeFrame(float duration)
    {
        if (m_animEvent != null) m_animEvent.FreezeFrame(duration);
    }
}

public class Humanoid : Character
{
    public bool m_blocking;
    public float m_blockPower = 20f;
    public bool m_currentAttackIsSecondary;
    public ItemDrop.ItemData m_rightItem;
    /// <summary>Seconds since the block was raised; -1 while not blocking.</summary>
    private float m_blockTimer = -1f;

    protected override void Update()
    {
        base.Update();
        m_blockTimer = !m_blocking ? -1f : m_blockTimer < 0f ? 0f : m_blockTimer + Time.deltaTime;
    }

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;

    /// <summary>True while blocking; a hit above the block power breaks the guard and staggers.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool BlockAttack(HitData hit)
    {
        if (!m_blocking) return false;
        m_blockTimer = 0f;
        float total = hit.GetTotalDamage();
        if (total > m_blockPower) Stagger();
        if (DamageText.instance != null)
            DamageText.instance.ShowText(DamageText.TextType.Blocked, hit.m_point + Vector3.up * 0.5f,
                Mathf.Min(total, m_blockPower), this == Player.m_localPlayer);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_fov = 65f;
    public float m_distance = 4f;
    private Camera m_camera;
    private Camera m_skyCamera;
#pragma warning disable CS0649, CS0414 // set from the game's settings and read by mods
    private bool m_freeFly;
    private bool m_cameraShakeEnabled = true;
#pragma warning restore CS0649, CS0414

    private void Awake()
    {
        instance = this;
        m_camera = GetComponent<Camera>();
        var sky = new GameObject("SkyCamera", typeof(Camera));
        sky.transform.SetParent(transform, false);
        m_skyCamera = sky.GetComponent<Camera>();
    }

    private void LateUpdate() { UpdateCamera(Time.deltaTime); }

    /// <summary>Behind and above the local player, looking at it, at the base field of view.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCamera(float dt)
    {
        Player player = Player.m_localPlayer;
        if (m_freeFly || player == null) return;
        Vector3 eye = player.transform.position + Vector3.up * 1.6f;
        Vector3 position = eye + player.transform.rotation * new Vector3(0f, 1f, -m_distance);
        Vector3 look = eye - position;
        float yaw = Mathf.Atan2(look.x, look.z) / Mathf.Deg2Rad;
        float pitch = -Mathf.Atan2(look.y, Mathf.Sqrt(look.x * look.x + look.z * look.z)) / Mathf.Deg2Rad;
        transform.position = position;
        transform.rotation = Quaternion.Euler(pitch, yaw, 0f);
        m_camera.fieldOfView = m_fov;
        m_skyCamera.fieldOfView = m_fov;
    }
}

public class DamageText : MonoBehaviour
{
    public enum TextType { Normal, Resistant, Weak, Immune, Heal, TooHard, Blocked, Bonus }

    public sealed class WorldTextInstance
    {
        public TextType m_type;
        public Vector3 m_worldPos;
        public string m_text;
        public bool m_mySelf;
    }

    public static DamageText instance;
    public float m_maxTextDistance = 30f;
    public GameObject m_worldTextBase;
    /// <summary>The game's own texts now on screen.</summary>
    public readonly List<WorldTextInstance> m_worldTexts = new List<WorldTextInstance>();

    private void Awake() { instance = this; }

    public void ShowText(HitData.DamageModifier type, Vector3 pos, float dmg, bool player) =>
        ShowText((TextType)type, pos, dmg, player);

    public void ShowText(TextType type, Vector3 pos, float dmg, bool player) =>
        AddInworldText(type, pos, dmg.ToString("0.#", CultureInfo.InvariantCulture), player);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddInworldText(TextType type, Vector3 pos, string text, bool mySelf)
    {
        Camera camera = Utils.GetMainCamera();
        if (camera == null || (pos - camera.transform.position).magnitude > m_maxTextDistance) return;
        m_worldTexts.Add(new WorldTextInstance { m_type = type, m_worldPos = pos, m_text = text, m_mySelf = mySelf });
    }
}

public class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;
    public GameObject m_baseHud;

    private void Awake() { instance = this; }
}

public class Localization
{
    public static Localization instance;
    public string m_language = "English";
    public readonly Dictionary<string, string> m_words = new Dictionary<string, string>
    {
        { "msg_blocked", "Blocked" }, { "msg_toohard", "Too hard" }
    };

    /// <summary>Each $word found in the table is replaced; others stay as written.</summary>
    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);

    public string GetSelectedLanguage() => m_language;
}

public static class Utils
{
    public static Camera GetMainCamera() => Camera.main;
    public static Vector3 WorldToScreenPointScaled(Camera camera, Vector3 point) => camera.WorldToScreenPoint(point);
}

public class Hud
{
    public static bool m_userHidden;
    public static bool IsUserHidden() => m_userHidden;
}

public class InventoryGui
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public class Minimap
{
    public static bool m_open;
    public static bool IsOpen() => m_open;
}

public class Menu
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public class StoreGui
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public class TextViewer
{
    public static TextViewer instance;
    public bool m_visible;
    public bool IsVisible() => m_visible;
}

/// <summary>
/// What the game does when a world loads: the camera, the damage texts, the HUD, the language and
/// the local player; then creatures, one call each. The game's fonts stay loaded between worlds.
/// </summary>
public static class World
{
    private static TMP_FontAsset[] s_fonts;
    private static Shader s_creatureShader;

    public static Player Load()
    {
        if (s_fonts == null)
        {
            s_fonts = new[]
            {
                new TMP_FontAsset("Norse Bold"), new TMP_FontAsset("Norse"),
                new TMP_FontAsset("AveriaSerifLibre-Bold"), new TMP_FontAsset("AveriaSansLibre-Regular")
            };
            TMP_Settings.defaultFontAsset = s_fonts[3];
            s_creatureShader = Shader.Declare("Custom/Creature", ("_Color", Color.white),
                ("_EmissionColor", Color.black), ("_Value", 0f));
        }

        var camera = new GameObject("Main Camera", typeof(Camera), typeof(PostProcessingBehaviour), typeof(GameCamera));
        Camera.s_main = camera.GetComponent<Camera>();
        var profile = new PostProcessingProfile();
        profile.vignette.enabled = true;
        profile.vignette.settings = new VignetteModel.Settings { intensity = 0.3f, smoothness = 0.2f };
        profile.colorGrading.enabled = true;
        camera.GetComponent<PostProcessingBehaviour>().profile = profile;

        DamageText damageText = new GameObject("DamageText", typeof(DamageText)).GetComponent<DamageText>();
        damageText.m_worldTextBase = new GameObject("WorldText", typeof(RectTransform), typeof(TextMeshProUGUI));
        damageText.m_worldTextBase.GetComponent<TextMeshProUGUI>().font = s_fonts[2];
        EnemyHud hud = new GameObject("EnemyHud", typeof(EnemyHud)).GetComponent<EnemyHud>();
        hud.m_baseHud = new GameObject("BaseHud", typeof(RectTransform), typeof(TextMeshProUGUI));
        hud.m_baseHud.GetComponent<TextMeshProUGUI>().font = s_fonts[3];
        Localization.instance = new Localization();
        TextViewer.instance = new TextViewer();

        var player = new GameObject("Player", typeof(Animator), typeof(CharacterAnimEvent), typeof(Player)).GetComponent<Player>();
        Player.m_localPlayer = player;
        return player;
    }

    /// <summary>A creature with its AI, animator and a body whose material glows and brightens.</summary>
    public static Character Spawn(string name, float maxHealth, Vector3 position)
    {
        var creature = new GameObject(name, typeof(Animator), typeof(CharacterAnimEvent), typeof(BaseAI), typeof(Character));
        creature.transform.position = position;
        var body = new GameObject("Body", typeof(SkinnedMeshRenderer));
        body.transform.SetParent(creature.transform, false);
        body.GetComponent<SkinnedMeshRenderer>().sharedMaterial = new Material(s_creatureShader);
        Character character = creature.GetComponent<Character>();
        character.m_maxHealth = character.m_health = maxHealth;
        return character;
    }

    /// <summary>Leaving the world: every object not kept across loads goes.</summary>
    public static void Unload()
    {
        foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
        {
            if (go.transform.parent == null && !go.m_keep) Object.Destroy(go);
        }
        Player.m_localPlayer = null;
        Localization.instance = null;
        TextViewer.instance = null;
    }
}
