// Stand-in of the game, not the game itself: the types the plugin reads, calls and patches, each
// with the least behaviour that lets the plugin's work run and be seen (items, a bag, effects,
// damage, blocking, attacks, the cursor, the pause menu and the crafting station's upgrade).
// The methods the plugin patches are kept from inlining, so the patches reach every caller.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public bool m_equipped;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public GameObject m_dropPrefab;

        /// <summary>
        /// The copy shares m_shared with the original, as every piece of one prefab does.
        /// </summary>
        public ItemData Clone()
        {
            ItemData copia = (ItemData)MemberwiseClone();
            copia.m_customData = new Dictionary<string, string>(m_customData);
            return copia;
        }

        public HitData.DamageTypes GetDamage()
        {
            return GetDamage(m_quality, 0f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            // Quality and world level are ignored here and the shared base damage is returned,
            // whereas the game adds the per-level damage for each quality above 1. Block power and
            // deflection force below work the same way in this stub.
            return m_shared.m_damages;
        }

        public float GetBaseBlockPower()
        {
            return GetBaseBlockPower(m_quality);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetBaseBlockPower(int quality)
        {
            return m_shared.m_blockPower;
        }

        public float GetDeflectionForce()
        {
            return GetDeflectionForce(m_quality);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetDeflectionForce(int quality)
        {
            return m_shared.m_deflectionForce;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetTooltip(int stackOverride)
        {
            StringBuilder texto = new StringBuilder(Localization.instance.Localize(m_shared.m_name));
            HitData.DamageTypes dano = GetDamage();
            if (dano.m_fire > 0f) texto.Append("\nFire: " + dano.m_fire);
            if (dano.m_frost > 0f) texto.Append("\nFrost: " + dano.m_frost);
            if (dano.m_lightning > 0f) texto.Append("\nLightning: " + dano.m_lightning);
            if (dano.m_poison > 0f) texto.Append("\nPoison: " + dano.m_poison);
            if (dano.m_spirit > 0f) texto.Append("\nSpirit: " + dano.m_spirit);
            if (GetBaseBlockPower() > 0f) AddBlockTooltip(texto);
            return texto.ToString();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AddBlockTooltip(StringBuilder text)
        {
            text.Append("\nBlock: " + GetBaseBlockPower());
            text.Append("\nDeflection: " + GetDeflectionForce());
            text.Append("\nParry bonus: " + m_shared.m_timedBlockBonus + "x");
            text.Append("\nParry adrenaline: " + m_shared.m_perfectBlockAdrenaline);
        }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public HitData.DamageTypes m_damages;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_setStatusEffect;
            public StatusEffect m_attackStatusEffect;
            public StatusEffect m_perfectBlockStatusEffect;
            public float m_blockPower;
            public float m_deflectionForce;
            public float m_timedBlockBonus;
            public float m_perfectBlockAdrenaline;
        }

        public enum ItemType
        {
            Material,
            OneHandedWeapon,
            TwoHandedWeapon,
            TwoHandedWeaponLeft,
            Bow,
            Torch,
            Shield,
            Helmet,
            Chest,
            Legs,
            Shoulder,
            Hands
        }
    }
}

public class HitData
{
    public DamageTypes m_damage;
    public StatusEffect m_statusEffect;

    public struct DamageTypes
    {
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;
    }

    public struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_slash;
        public DamageModifier m_pierce;
        public DamageModifier m_chop;
        public DamageModifier m_pickaxe;
        public DamageModifier m_fire;
        public DamageModifier m_frost;
        public DamageModifier m_lightning;
        public DamageModifier m_poison;
        public DamageModifier m_spirit;
    }

    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    public enum DamageType
    {
        Blunt,
        Slash,
        Pierce,
        Chop,
        Pickaxe,
        Fire,
        Frost,
        Lightning,
        Poison,
        Spirit
    }

    public enum DamageModifier
    {
        Normal,
        Resistant,
        Weak,
        Immune,
        Ignore,
        VeryResistant,
        SlightlyResistant,
        SlightlyWeak
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
}

public class SE_Stats : StatusEffect
{
    public float m_stealthModifier;
    public Skills.SkillType m_skillLevel;
    public Skills.SkillType m_skillLevel2;
}

public class Skills
{
    public enum SkillType
    {
        None,
        Sneak
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<GameObject> m_items = new List<GameObject>();

    public GameObject GetItemPrefab(string name)
    {
        foreach (GameObject prefab in m_items)
        {
            if (prefab.name == name) return prefab;
        }
        return null;
    }
}

public class SEMan
{
    private readonly List<StatusEffect> efeitos = new List<StatusEffect>();

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime)
    {
        // This stub stores the given effect object itself and ignores resetTime, whereas the
        // game's SEMan adds a copy of the effect.
        if (!efeitos.Contains(statusEffect)) efeitos.Add(statusEffect);
        return statusEffect;
    }

    public bool HaveStatusEffect(StatusEffect statusEffect)
    {
        return efeitos.Contains(statusEffect);
    }

    public bool RemoveStatusEffect(StatusEffect statusEffect, bool quiet)
    {
        return efeitos.Remove(statusEffect);
    }
}

public class MessageHud
{
    public enum MessageType
    {
        TopLeft,
        Center
    }
}

public class Localization
{
    public static Localization instance = new Localization();
    private readonly Dictionary<string, string> palavras = new Dictionary<string, string>();

    public void AddWord(string key, string text)
    {
        palavras[key] = text;
    }

    public string Localize(string text)
    {
        string traduzido;
        // This stub replaces only a key that matches the whole text, whereas the game's Localize
        // also replaces each $-prefixed word inside a longer text.
        return palavras.TryGetValue(text, out traduzido) ? traduzido : text;
    }
}

public class Character : MonoBehaviour
{
    public float m_health = 100f;
    public HitData.DamageModifiers m_damageModifiers;
    private readonly SEMan m_seman = new SEMan();

    public SEMan GetSEMan()
    {
        return m_seman;
    }

    /// <summary>
    /// The stand-in HUD: the message goes to the console.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg)
    {
        System.Console.WriteLine("[" + type + "] " + msg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public HitData.DamageModifiers GetDamageModifiers()
    {
        return m_damageModifiers;
    }

    public void Damage(HitData hit)
    {
        Escalar(ref hit.m_damage, GetDamageModifiers());
        HitData.DamageTypes d = hit.m_damage;
        // Only the five elemental types exist here and count against health, whereas the game's
        // hits also carry blunt, slash, pierce, chop and pickaxe damage.
        m_health -= d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;
        if (hit.m_statusEffect != null) m_seman.AddStatusEffect(hit.m_statusEffect, true);
    }

    protected static void Escalar(ref HitData.DamageTypes dano, HitData.DamageModifiers mods)
    {
        dano.m_fire *= Fator(mods.m_fire);
        dano.m_frost *= Fator(mods.m_frost);
        dano.m_lightning *= Fator(mods.m_lightning);
        dano.m_poison *= Fator(mods.m_poison);
        dano.m_spirit *= Fator(mods.m_spirit);
    }

    private static float Fator(HitData.DamageModifier mod)
    {
        switch (mod)
        {
            case HitData.DamageModifier.Immune:
            case HitData.DamageModifier.Ignore: return 0f;
            case HitData.DamageModifier.VeryResistant: return 0.25f;
            case HitData.DamageModifier.Resistant: return 0.5f;
            case HitData.DamageModifier.SlightlyResistant: return 0.75f;
            case HitData.DamageModifier.SlightlyWeak: return 1.25f;
            case HitData.DamageModifier.Weak: return 1.5f;
            default: return 1f;
        }
    }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory();
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_rightItem;
    private readonly List<StatusEffect> m_equipEffects = new List<StatusEffect>();
    public float m_adrenaline;
    public float m_blockTimer = 9999f;

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        return m_rightItem;
    }

    public void EquipItem(ItemDrop.ItemData item)
    {
        item.m_equipped = true;
        ItemDrop.ItemData.ItemType tipo = item.m_shared.m_itemType;
        // The piece that was in that hand before is not unequipped and keeps m_equipped, so its
        // equip effect stays; the game unequips it first.
        if (tipo == ItemDrop.ItemData.ItemType.Shield) m_leftItem = item;
        else if (tipo > ItemDrop.ItemData.ItemType.Material && tipo < ItemDrop.ItemData.ItemType.Shield) m_rightItem = item;
        UpdateEquipmentStatusEffects();
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects)
    {
        item.m_equipped = false;
        if (m_leftItem == item) m_leftItem = null;
        if (m_rightItem == item) m_rightItem = null;
        UpdateEquipmentStatusEffects();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateEquipmentStatusEffects()
    {
        List<StatusEffect> quer = new List<StatusEffect>();
        foreach (ItemDrop.ItemData item in m_inventory.GetEquippedItems())
        {
            if (item.m_shared.m_equipStatusEffect != null) quer.Add(item.m_shared.m_equipStatusEffect);
        }
        foreach (StatusEffect efeito in m_equipEffects.ToArray())
        {
            if (quer.Contains(efeito)) continue;
            GetSEMan().RemoveStatusEffect(efeito, true);
            m_equipEffects.Remove(efeito);
        }
        foreach (StatusEffect efeito in quer)
        {
            if (!GetSEMan().HaveStatusEffect(efeito)) GetSEMan().AddStatusEffect(efeito, false);
            if (!m_equipEffects.Contains(efeito)) m_equipEffects.Add(efeito);
        }
    }

    /// <summary>
    /// The blocker's resistances scale the hit, then its block power (times the parry bonus on a
    /// parry, when m_blockTimer is under 0.25) is taken off it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool BlockAttack(HitData hit, Character attacker)
    {
        // This block uses no stamina and causes no stagger, unlike the game's block.
        ItemDrop.ItemData escudo = m_leftItem != null ? m_leftItem : m_rightItem;
        if (escudo == null) return false;
        bool aparo = m_blockTimer < 0.25f;
        HitData.DamageModifiers mods = new HitData.DamageModifiers();
        foreach (HitData.DamageModPair par in escudo.m_shared.m_damageModifiers)
        {
            if (par.m_type == HitData.DamageType.Fire) mods.m_fire = par.m_modifier;
            else if (par.m_type == HitData.DamageType.Frost) mods.m_frost = par.m_modifier;
            else if (par.m_type == HitData.DamageType.Lightning) mods.m_lightning = par.m_modifier;
            else if (par.m_type == HitData.DamageType.Poison) mods.m_poison = par.m_modifier;
            else if (par.m_type == HitData.DamageType.Spirit) mods.m_spirit = par.m_modifier;
        }
        Escalar(ref hit.m_damage, mods);
        float forca = escudo.GetBaseBlockPower();
        if (aparo) forca *= escudo.m_shared.m_timedBlockBonus;
        hit.m_damage.m_fire = Tirar(hit.m_damage.m_fire, ref forca);
        hit.m_damage.m_frost = Tirar(hit.m_damage.m_frost, ref forca);
        hit.m_damage.m_lightning = Tirar(hit.m_damage.m_lightning, ref forca);
        hit.m_damage.m_poison = Tirar(hit.m_damage.m_poison, ref forca);
        hit.m_damage.m_spirit = Tirar(hit.m_damage.m_spirit, ref forca);
        if (aparo)
        {
            m_adrenaline += escudo.m_shared.m_perfectBlockAdrenaline;
            if (escudo.m_shared.m_perfectBlockStatusEffect != null) GetSEMan().AddStatusEffect(escudo.m_shared.m_perfectBlockStatusEffect, true);
        }
        return true;
    }

    private static float Tirar(float parte, ref float forca)
    {
        float tirado = parte < forca ? parte : forca;
        forca -= tirado;
        return parte - tirado;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput()
    {
        // Only the pause menu stops input here, whereas the game's version also checks other open
        // windows.
        return !Menu.IsVisible();
    }
}

public class PlayerController : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput()
    {
        return Player.m_localPlayer != null;
    }
}

public class Attack
{
    public Humanoid m_character;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoMeleeAttack(Character target)
    {
        Hit(target);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FireProjectileBurst(Character target)
    {
        Hit(target);
    }

    private void Hit(Character target)
    {
        ItemDrop.ItemData arma = m_character.GetCurrentWeapon();
        if (arma == null) return;
        HitData hit = new HitData();
        hit.m_damage = arma.GetDamage();
        hit.m_statusEffect = arma.m_shared.m_attackStatusEffect;
        target.Damage(hit);
    }
}

public class GameCamera : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        bool jogando = Player.m_localPlayer != null && !Menu.IsVisible();
        ZCursor.LockState = jogando ? CursorLockMode.Locked : CursorLockMode.None;
        if (jogando) ZCursor.Hide();
        else ZCursor.Show();
    }
}

public static class ZCursor
{
    public static CursorLockMode LockState;

    public static bool Visible { get; private set; } = true;

    public static void Show()
    {
        Visible = true;
    }

    public static void Hide()
    {
        Visible = false;
    }
}

public class Menu : MonoBehaviour
{
    private static bool visivel;

    public static bool IsVisible()
    {
        return visivel;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (ZInput.GetKeyDown(KeyCode.Escape, true)) visivel = !visivel;
    }
}

public static class ZInput
{
    public static bool GetKeyDown(KeyCode key, bool logWarning)
    {
        return Input.GetKeyDown(key);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Vector2 GetMouseDelta()
    {
        return Input.mouseDelta;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetMouseButton(int button)
    {
        return Input.GetMouseButton(button);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetMouseButtonUp(int button)
    {
        return Input.GetMouseButtonUp(button);
    }
}

public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }

    public List<ItemDrop.ItemData> GetEquippedItems()
    {
        return m_inventory.FindAll(item => item.m_equipped);
    }

    public bool ContainsItem(ItemDrop.ItemData item)
    {
        return m_inventory.Contains(item);
    }

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack--;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveItem(ItemDrop.ItemData item)
    {
        return m_inventory.Remove(item);
    }

    /// <summary>
    /// A copy of the named prefab's item, with this stack and quality, put in the bag; null when
    /// there is no such prefab.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, Vector2i position, bool pickedUp, bool isNew, bool silent)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
        if (prefab == null) return null;
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_dropPrefab = prefab;
        // This stub has no grid, size limit or stacking: the item is always appended and the
        // position is ignored, whereas the game can refuse an item when the bag is full.
        m_inventory.Add(item);
        return item;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp, bool isNew)
    {
        return AddItem(name, stack, quality, variant, crafterID, crafterName, new Vector2i(-1, -1), pickedUp, isNew, false);
    }
}

public class InventoryGui : MonoBehaviour
{
    private ItemDrop.ItemData m_craftUpgradeItem;

    /// <summary>
    /// What the host presses: craft, on an upgrade of this piece.
    /// </summary>
    public void Upgrade(Player player, ItemDrop.ItemData item)
    {
        m_craftUpgradeItem = item;
        DoCrafting(player);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoCrafting(Player player)
    {
        // This stub checks and spends no recipe, station or resources, unlike the game's crafting.
        ItemDrop.ItemData antigo = m_craftUpgradeItem;
        player.GetInventory().RemoveItem(antigo);
        player.GetInventory().AddItem(antigo.m_dropPrefab.name, 1, antigo.m_quality + 1, antigo.m_variant, 0L, "", false, false);
    }
}
