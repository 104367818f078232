// Stand-in for the game's characters and combat: HitData and its damage types, Character (health
// in its ZDO, the damage path RPC_Damage -> ApplyDamage, death checked on the next update, burning,
// spirit and poison pools dealt in ticks), Humanoid, Player, Attack (melee), items, inventory,
// skills, status effects, monster AI and fishing floats. Methods the plugin patches are kept from
// being inlined so that the patches run.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Combat here is reduced: no resistance, armour, blocking or status effect acts on a hit, and
/// fire, spirit and poison fill plain pools on the character instead of adding burning, spirit or
/// poison status effects as the game does.
/// </summary>
public class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult }
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        // Damage from a creature that no player owns.
        public float m_nonPlayer;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit + m_nonPlayer;
    }

    public DamageTypes m_damage;
    public HitType m_hitType;
    public ZDOID m_attacker;
    public Vector3 m_point;
    public int m_toolTier;
    public Skills.SkillType m_skill;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public Character GetAttacker()
    {
        GameObject go = ZNetScene.instance?.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }

    public void SetAttacker(Character c) => m_attacker = c != null && c.GetComponent<ZNetView>()?.GetZDO() != null ? c.GetComponent<ZNetView>().GetZDO().m_uid : ZDOID.None;
}

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();
    private const float TickSeconds = 1f;

    public string m_name = "";
    public float m_health = 100f;
    public bool m_boss;
    protected readonly SEMan m_seman = new SEMan();
    private float fireLeft, spiritLeft, poisonLeft, firePerTick, spiritPerTick, poisonPerTick, nextTick;

    public static List<Character> GetAllCharacters() => s_characters;
    internal override void OnAdded() => s_characters.Add(this);
    internal override void OnDestroyed() => s_characters.Remove(this);

    protected ZNetView Nview => GetComponent<ZNetView>();
    protected ZDO Zdo => Nview?.GetZDO();

    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    public bool IsTamed() => Zdo != null && Zdo.GetBool("tamed");
    public virtual bool IsDead() => Zdo != null && Zdo.GetBool("dead");
    public float GetMaxHealth() => Zdo != null ? Zdo.GetFloat("max_health", m_health) : m_health;
    public float GetHealth() => Zdo != null ? Zdo.GetFloat("health", GetMaxHealth()) : m_health;
    public void SetHealth(float h) => Zdo?.Set("health", Mathf.Max(0f, h));
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
    public SEMan GetSEMan() => m_seman;

    public void Damage(HitData hit) => Nview?.InvokeRPC("RPC_Damage", hit);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (Nview == null || !Nview.IsOwner() || IsDead()) return;
        if (hit.m_hitType != HitData.HitType.Burning && hit.m_hitType != HitData.HitType.Poisoned)
        {
            // Fire, spirit and poison are not dealt at once: they fill the pools that ticks drain.
            if (hit.m_damage.m_fire > 0f) AddFireDamage(hit.m_damage.m_fire);
            if (hit.m_damage.m_spirit > 0f) AddSpiritDamage(hit.m_damage.m_spirit);
            if (hit.m_damage.m_poison > 0f) AddPoisonDamage(hit.m_damage.m_poison);
            hit.m_damage.m_fire = hit.m_damage.m_spirit = hit.m_damage.m_poison = 0f;
            Character attacker = hit.GetAttacker();
            BaseAI ai = GetComponent<BaseAI>();
            if (ai != null && attacker != null) ai.Alert(attacker);
        }
        if (hit.GetTotalDamage() > 0f) ApplyDamage(hit, true, true, HitData.DamageModifier.Normal);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod)
    {
        // The two flags and the damage modifier are ignored here, so health drops by the raw
        // total.
        SetHealth(GetHealth() - hit.GetTotalDamage());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddFireDamage(float damage) { fireLeft += damage; firePerTick = fireLeft / 5f; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddSpiritDamage(float damage) { spiritLeft += damage; spiritPerTick = spiritLeft / 5f; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddPoisonDamage(float damage) { poisonLeft += damage; poisonPerTick = poisonLeft / 5f; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath()
    {
        Zdo?.Set("dead", true);
        ZDOMan.instance?.DestroyZDO(Zdo);
        Destroy(gameObject);
    }

    // The game's per-frame update on the owner: burning and poison ticks, then the death check.
    public virtual void CustomUpdate(float dt)
    {
        if (Nview == null || !Nview.IsOwner() || IsDead()) return;
        Zdo.SetPosition(transform.position);
        if ((fireLeft > 0f || spiritLeft > 0f || poisonLeft > 0f) && Time.time >= nextTick)
        {
            nextTick = Time.time + TickSeconds;
            if (fireLeft > 0f || spiritLeft > 0f)
            {
                var burn = new HitData { m_hitType = HitData.HitType.Burning, m_point = GetCenterPoint() };
                burn.m_damage.m_fire = Math.Min(fireLeft, firePerTick);
                burn.m_damage.m_spirit = Math.Min(spiritLeft, spiritPerTick);
                fireLeft -= burn.m_damage.m_fire;
                spiritLeft -= burn.m_damage.m_spirit;
                Damage(burn);
            }
            if (poisonLeft > 0f)
            {
                var tick = new HitData { m_hitType = HitData.HitType.Poisoned, m_point = GetCenterPoint() };
                tick.m_damage.m_poison = Math.Min(poisonLeft, poisonPerTick);
                poisonLeft -= tick.m_damage.m_poison;
                Damage(tick);
            }
        }
        if (!IsDead() && GetHealth() <= 0f) OnDeath();
    }
}

public class Humanoid : Character
{
    protected ItemDrop.ItemData m_rightItem;
    protected readonly Inventory m_inventory = new Inventory();

    public Inventory GetInventory() => m_inventory;

    public void EquipItem(ItemDrop.ItemData item)
    {
        if (m_rightItem != null) m_rightItem.m_equipped = false;
        m_rightItem = item;
        if (item != null) item.m_equipped = true;
    }

    public void StartMeleeAttack()
    {
        if (m_rightItem == null) return;
        new Attack { m_character = this, m_weapon = m_rightItem }.DoMeleeAttack();
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public class Food
    {
        public ItemDrop.ItemData m_item;
        public float m_time;
    }

    private readonly List<Food> m_foods = new List<Food>();
    public bool m_blocking, m_attacking, m_placeMode;
    public bool InPlaceMode() => m_placeMode;

    internal override void OnAdded() { base.OnAdded(); s_players.Add(this); }
    internal override void OnDestroyed() { base.OnDestroyed(); s_players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; }

    public static List<Player> GetAllPlayers() => s_players;
    public override bool IsPlayer() => true;
    public string GetPlayerName() => Zdo != null ? Zdo.GetString("playerName") : "";
    public long GetPlayerID() => Zdo != null ? Zdo.GetLong("playerID") : 0L;
    public float GetStamina() => Zdo.GetFloat("stamina", GetMaxStamina());
    public float GetMaxStamina() => Zdo.GetFloat("max_stamina", 75f);
    public float GetEitr() => Zdo.GetFloat("eitr", 0f);
    public float GetMaxEitr() => Zdo.GetFloat("max_eitr", 0f);
    public List<Food> GetFoods() => m_foods;
    public bool InAttack() => m_attacking;
    public bool IsBlocking() => m_blocking;
    /// <summary>
    /// Fixed at 300 here, whereas the game raises the limit through status effects such as a
    /// carry-weight belt.
    /// </summary>
    public float GetMaxCarryWeight() => 300f;
    public bool IsEncumbered() => m_inventory.GetTotalWeight() > GetMaxCarryWeight();

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        // The amount and icon are dropped here, whereas the game's HUD shows them with the
        // message.
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg);
    }

    /// <summary>
    /// Every meal lasts a fixed 1200 here instead of the item's own burn time, and nothing limits
    /// how many foods are eaten at once.
    /// </summary>
    public void EatFood(ItemDrop.ItemData item) => m_foods.Add(new Food { m_item = item, m_time = 1200f });

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDeath()
    {
        Zdo.Set("dead", true);
        Minimap.instance?.AddPin(transform.position, Minimap.PinType.Death, "$hud_mapday", true, false, 0L);
        GameLog.Write("game", GetPlayerName() + " died");
    }

    // Places the piece two metres in front of the player; true when it was placed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        // No resources are taken and no placement rules are checked here.
        if (piece == null || IsDead()) return false;
        GameObject go = Instantiate(piece.gameObject, null);
        go.transform.position = transform.position + transform.forward * 2f;
        go.SetActive(true);
        GameLog.Write("game", "placed " + piece.m_name);
        return true;
    }

    // Removes the nearest piece within 5 m; true when one was removed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemovePiece()
    {
        // Removal here gives back no resources and checks no build permission.
        Piece best = null;
        foreach (Piece p in FindObjectsOfType<Piece>())
            if (Vector3.Distance(p.transform.position, transform.position) <= 5f && (best == null || Vector3.Distance(p.transform.position, transform.position) < Vector3.Distance(best.transform.position, transform.position)))
                best = p;
        if (best == null) return false;
        GameLog.Write("game", "removed " + best.m_name);
        Destroy(best.gameObject);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        // Only the attack and block arguments are used here; movement, jumping, crouching, running
        // and dodging do nothing.
        m_blocking = block || blockHold;
        if (attack) { m_attacking = true; StartMeleeAttack(); }
        else m_attacking = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMouseLook(Vector2 mouseLook)
    {
        // Only the horizontal look turns the player here; the vertical component is ignored.
        transform.localRotation = Quaternion.AngleAxis(mouseLook.x, Vector3.up) * transform.localRotation;
    }
}

public class Attack
{
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;

    // Hits the nearest other character within 3 m with the weapon's damage.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoMeleeAttack()
    {
        Character best = null;
        float bestDist = 3f;
        foreach (Character c in Character.GetAllCharacters().ToArray())
        {
            // No PvP: players are not hit.
            if (c == m_character || c.IsDead() || c.IsPlayer()) continue;
            float d = Vector3.Distance(c.transform.position, m_character.transform.position);
            if (d <= bestDist) { bestDist = d; best = c; }
        }
        if (best == null) return;
        var hit = new HitData { m_damage = m_weapon.m_shared.m_damages, m_toolTier = m_weapon.m_shared.m_toolTier, m_skill = m_weapon.m_shared.m_skillType, m_hitType = HitData.HitType.PlayerHit, m_point = best.GetCenterPoint() };
        hit.SetAttacker(m_character);
        best.Damage(hit);
    }
}

public class Skills
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes, WoodCutting, Crossbows, Jump, Sneak, Run, Swim, Fishing, Ride, All }
}

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft, AmmoNonEquipable }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public float m_food, m_foodStamina, m_foodEitr;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_weight = 1f;
            public int m_toolTier;
            public Skills.SkillType m_skillType;
            public HitData.DamageTypes m_damages;
        }

        public SharedData m_shared = new SharedData();
        public Vector2i m_gridPos;
        public bool m_equipped;
        public float m_durability = 100f;
        public int m_stack = 1;
        public float GetMaxDurability() => m_shared.m_maxDurability;
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    /// <summary>
    /// Items are appended here with no stacking, grid placement or capacity check.
    /// </summary>
    public void AddItem(ItemDrop.ItemData item) => m_inventory.Add(item);

    public float GetTotalWeight()
    {
        float w = 0f;
        foreach (ItemDrop.ItemData i in m_inventory) w += i.m_shared.m_weight * i.m_stack;
        return w;
    }
}

public class StatusEffect : ScriptableObject
{
}

public class SEMan
{
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public void AddStatusEffect(string name) => m_statusEffects.Add(new StatusEffect { name = name });
    public void RemoveStatusEffect(string name) => m_statusEffects.RemoveAll(e => e.name == name);
}

public class BaseAI : MonoBehaviour
{
    protected bool m_alerted;
    public bool IsAlerted() => m_alerted;
    public virtual void Alert(Character target) => m_alerted = true;
}

public class MonsterAI : BaseAI
{
    private Character m_targetCreature;
    public Character GetTargetCreature() => m_targetCreature;
    public override void Alert(Character target) { base.Alert(target); m_targetCreature = target; }
}

public class FishingFloat : MonoBehaviour
{
    private static readonly List<FishingFloat> s_allInstances = new List<FishingFloat>();
    public static List<FishingFloat> GetAllInstances() => s_allInstances;
    internal override void OnAdded() => s_allInstances.Add(this);
    internal override void OnDestroyed() => s_allInstances.Remove(this);
}
