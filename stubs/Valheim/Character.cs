// Stands in for the game's characters: Character, Humanoid, Player and what they hold (plain versions of the game's
// movement, attacks, riding and state, so the plugin's patches have something to act on).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct ZDOID
{
    private static long _last;

    public long m_id;

    /// <summary>stand-in only: a new id.</summary>
    public static ZDOID Next() => new ZDOID { m_id = ++_last };
}

public class HitData
{
    public ZDOID m_attacker;
    public float m_backstabBonus = 1f;
    /// <summary>The damage the hit does, all types together.</summary>
    public float m_damage;
}

public interface IDoodadController
{
}

/// <summary>A saddle on a mount: riding it makes the rider's doodad controller this.</summary>
public class Sadle : MonoBehaviour, IDoodadController
{
    public Character m_character;

    public Character GetCharacter() => m_character;
}

public class Ship : MonoBehaviour
{
}

public class BaseAI : MonoBehaviour
{
    public bool m_alerted;

    public bool IsAlerted() => m_alerted;
}

public class Character : MonoBehaviour
{
    public Transform m_eye;
    public float m_speed = 4f;
    public float m_runSpeed = 7f;
    public float m_jumpForce = 8f;
    public float m_health = 100f;

    /// <summary>stand-in only: the ship this character stands on, set by the host.</summary>
    public Ship m_standingOnShip;

    protected ZSyncAnimation m_zanim;
    protected Animator m_animator;
    protected Vector3 m_currentVel;
    protected Vector3 m_moveDir;
    protected Vector3 m_pushForce;
    protected bool m_run;
    protected bool m_running;
    protected bool m_onGround = true;
    protected bool m_swimming;
    protected float m_dodgeTimer;
    protected bool m_visible = true;
    private ZDOID m_zdoid = ZDOID.Next();

    protected virtual void Awake()
    {
        m_zanim = GetComponent<ZSyncAnimation>();
        m_animator = GetComponentInChildren<Animator>(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (IsDead()) return;
        m_health -= hit.m_damage;
    }

    public bool IsDead() => m_health <= 0f;
    public float GetHealth() => m_health;
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
    public ZDOID GetZDOID() => m_zdoid;
    public Ship GetStandingOnShip() => m_standingOnShip;
    public bool InDodge() => m_dodgeTimer > 0f;
    public bool IsOnGround() => m_onGround;
    public bool IsSwimming() => m_swimming;
    public bool IsRunning() => m_running;
    public Vector3 GetVelocity() => m_currentVel;

    /// <summary>Off: the character is not drawn at all, its shadow included.</summary>
    public void SetVisible(bool visible) => m_visible = visible;

    /// <summary>stand-in only: whether SetVisible last made the character visible.</summary>
    public bool IsVisible() => m_visible;

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0)
    {
    }

    public virtual bool IsAttached() => false;

    /// <summary>A push, as a shot's recoil gives, that fades out.</summary>
    public void ApplyPushback(Vector3 direction, float force)
    {
        direction.y = 0f;
        m_pushForce += direction.normalized * force;
    }

    protected virtual float GetMoveSpeedFactor() => 1f;

    /// <summary>One physics step: walking or running along the move direction, jumps and falls, water.</summary>
    protected void UpdateMotion(float dt)
    {
        m_dodgeTimer = Mathf.Max(0f, m_dodgeTimer - dt);
        Vector3 position = transform.position;
        float water = Floating.GetLiquidLevel(position);
        // Deeper than the chest starts swimming; floating at that depth keeps it.
        m_swimming = water - position.y > (m_swimming ? 1.3f : 1.4f);
        bool moving = m_moveDir.sqrMagnitude > 0.01f;
        m_running = m_run && moving && m_onGround && !m_swimming;
        float speed = (m_running ? m_runSpeed : m_speed) * GetMoveSpeedFactor();
        Vector3 walk = m_moveDir * speed + m_pushForce;
        m_pushForce = Vector3.MoveTowards(m_pushForce, Vector3.zero, dt * 8f);
        float fall = m_currentVel.y;
        if (m_swimming)
        {
            fall = 0f;
            position.y = water - 1.4f;
        }
        else if (!m_onGround)
        {
            fall -= 20f * dt;
        }
        m_currentVel = new Vector3(walk.x, fall, walk.z);
        position += m_currentVel * dt;
        m_onGround = !m_swimming && position.y <= 0f;
        if (m_onGround)
        {
            position.y = 0f;
            m_currentVel.y = 0f;
        }
        transform.position = position;
        if (m_zanim != null)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * m_currentVel;
            m_zanim.SetFloat("forward_speed", local.z);
            m_zanim.SetFloat("sideway_speed", local.x);
            m_zanim.SetBool("onGround", m_onGround);
            m_zanim.SetBool("inWater", m_swimming);
        }
    }

    protected void Jump()
    {
        if (!m_onGround) return;
        m_onGround = false;
        m_currentVel.y = m_jumpForce;
    }

    protected void Dodge()
    {
        if (m_onGround && m_dodgeTimer <= 0f) m_dodgeTimer = 0.7f;
    }
}

public class Humanoid : Character
{
    protected VisEquipment m_visEquipment;
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;

    /// <summary>stand-in only: the ammo in the inventory that bows and crossbows shoot.</summary>
    public ItemDrop.ItemData m_ammoItem;

    protected float m_drawTime = -1f;
    protected float m_attackTimer;
    protected bool m_weaponLoaded = true;

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    /// <summary>Bows go into the left hand, everything else into the right, as in the game.</summary>
    public bool EquipItem(ItemDrop.ItemData item)
    {
        bool left = item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow;
        if (left) m_leftItem = item; else m_rightItem = item;
        m_visEquipment.SetHandItem(left, item.m_dropPrefab);
        m_weaponLoaded = true;
        m_drawTime = -1f;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item)
    {
        if (item == null) return;
        bool left = item == m_leftItem;
        if (left) m_leftItem = null;
        else if (item == m_rightItem) m_rightItem = null;
        else return;
        m_visEquipment.SetHandItem(left, null);
        m_drawTime = -1f;
    }

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? m_leftItem;
    public VisEquipment GetVisEquipment() => m_visEquipment;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackSpeedFactorMovement() => 1f;

    protected override float GetMoveSpeedFactor() => GetAttackSpeedFactorMovement();

    public bool IsDrawingBow() => m_drawTime >= 0f;
    public bool InAttack() => m_attackTimer > 0f;

    public float GetAttackDrawPercentage()
    {
        Attack attack = GetCurrentWeapon()?.m_shared.m_attack;
        return attack == null || m_drawTime < 0f ? 0f : Mathf.Clamp01(m_drawTime / attack.m_drawDurationMin);
    }

    public virtual bool IsWeaponLoaded() => m_weaponLoaded;

    /// <summary>The attack button: bows draw (their draw animation bool on) while it is held and shoot when it lets go,
    /// the rest strike at once.</summary>
    protected void UpdateAttack(bool attack, bool attackHold, float dt)
    {
        m_attackTimer = Mathf.Max(0f, m_attackTimer - dt);
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        Attack template = weapon?.m_shared.m_attack;
        if (template == null) return;
        if (template.m_bowDraw)
        {
            if (attackHold)
            {
                m_drawTime = m_drawTime < 0f ? 0f : m_drawTime + dt;
                m_zanim?.SetBool(template.m_drawAnimationState, true);
                m_zanim?.SetFloat("drawpercent", GetAttackDrawPercentage());
                return;
            }
            if (m_drawTime < 0f) return;
            float draw = GetAttackDrawPercentage();
            m_drawTime = -1f;
            m_zanim?.SetBool(template.m_drawAnimationState, false);
            m_zanim?.SetFloat("drawpercent", 0f);
            Strike(weapon, template, draw);
            return;
        }
        if (!attack || InAttack() || !IsWeaponLoaded()) return;
        Strike(weapon, template, 1f);
    }

    private void Strike(ItemDrop.ItemData weapon, Attack attack, float draw)
    {
        m_attackTimer = 0.3f;
        attack.Start(this, weapon, m_ammoItem, draw);
        attack.OnAttackTrigger();
        if (weapon.m_shared.m_skillType == Skills.SkillType.Crossbows) OnCrossbowFired(attack);
    }

    protected virtual void OnCrossbowFired(Attack attack)
    {
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public enum MinorActionType { Equip, Unequip, Reload }

    public class MinorActionData
    {
        public MinorActionType m_type;
        public float m_time;
        public float m_duration;
    }

    private readonly List<MinorActionData> m_actionQueue = new List<MinorActionData>();

    public float m_lookYaw;
    public float m_lookPitch;

    private Transform m_head;
    private Vector3 m_eyeOffset;

    /// <summary>stand-in only: what the host sets for the player's state.</summary>
    public bool m_placeMode, m_inEmote, m_intro, m_inBed, m_inCutscene, m_attached;
    public IDoodadController m_doodadController;
    public Ship m_controlledShip;

    /// <summary>stand-in only: the messages shown to the player, for the host to read.</summary>
    public readonly List<string> m_messages = new List<string>();

    /// <summary>stand-in only: the controls SetControls was last given.</summary>
    public bool m_block, m_blockHold, m_jump, m_attackHold;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_head = m_animator != null ? m_animator.GetBoneTransform(HumanBodyBones.Head) : null;
        if (m_head != null && m_eye != null) m_eyeOffset = m_head.InverseTransformPoint(m_eye.position);
    }

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0) => m_messages.Add(msg);

    public bool IsRiding() => m_doodadController is Sadle;
    public override bool IsAttached() => m_attached || IsRiding();
    public IDoodadController GetDoodadController() => m_doodadController;
    public Ship GetControlledShip() => m_controlledShip;
    public bool InPlaceMode() => m_placeMode;
    public bool InEmote() => m_inEmote;
    public bool InIntro() => m_intro;
    public bool InBed() => m_inBed;
    public bool InCutscene() => m_inCutscene;
    public bool InMinorAction() => m_actionQueue.Count > 0;
    public bool IsReloadActionQueued() => m_actionQueue.Exists(action => action.m_type == MinorActionType.Reload);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AlwaysRotateCamera() => IsDrawingBow() || InAttack();

    /// <summary>The controls the player gets each frame: movedir is in the look's frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool block,
        bool blockHold, bool jump, bool crouch, bool run, bool dodge)
    {
        m_block = block;
        m_blockHold = blockHold;
        m_jump = jump;
        m_attackHold = attackHold;
        m_run = run;
        m_moveDir = IsAttached() ? Vector3.zero : Quaternion.Euler(0f, m_lookYaw, 0f) * Vector3.ClampMagnitude(movedir, 1f);
        m_zanim?.SetBool("blocking", blockHold && !InAttack());
        if (jump && !IsAttached())
        {
            // Jump while blocking dodges.
            if (blockHold || dodge) Dodge(); else Jump();
        }
        if (!IsAttached()) UpdateAttack(attack, attackHold, Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMouseLook(Vector2 mouseLook)
    {
        m_lookYaw += mouseLook.x;
        m_lookPitch = Mathf.Clamp(m_lookPitch - mouseLook.y, -89f, 89f);
        UpdateEye();
    }

    /// <summary>The eye stays at the head and looks where the player looks, however the bones are turned.</summary>
    private void UpdateEye()
    {
        if (m_eye == null) return;
        if (m_head != null) m_eye.position = m_head.TransformPoint(m_eyeOffset);
        m_eye.rotation = Quaternion.Euler(m_lookPitch, m_lookYaw, 0f);
    }

    private void Update()
    {
        if (IsRiding() && m_doodadController is Sadle sadle)
        {
            transform.position = sadle.transform.position;
            transform.rotation = sadle.transform.rotation;
        }
        UpdateEye();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        UpdateActions(dt);
        // The game's close view: the local character is hidden, shadow and all, while the camera is at its head.
        if (this == m_localPlayer && GameCamera.instance != null && m_eye != null)
            SetVisible((GameCamera.instance.transform.position - m_eye.position).magnitude > 0.3f);
        if (IsAttached()) return;
        UpdateMotion(dt);
        // The body turns to the look while it should face the camera, else toward where it walks.
        Vector3 flat = new Vector3(m_moveDir.x, 0f, m_moveDir.z);
        if (AlwaysRotateCamera()) transform.rotation = Quaternion.Euler(0f, m_lookYaw, 0f);
        else if (flat.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(flat);
    }

    /// <summary>The queued minor actions run one after another; a finished reload loads the weapon.</summary>
    private void UpdateActions(float dt)
    {
        if (m_actionQueue.Count == 0) return;
        MinorActionData action = m_actionQueue[0];
        action.m_time += dt;
        if (action.m_time < action.m_duration) return;
        m_actionQueue.RemoveAt(0);
        if (action.m_type == MinorActionType.Reload) m_weaponLoaded = true;
    }

    protected override void OnCrossbowFired(Attack attack)
    {
        m_weaponLoaded = false;
        m_actionQueue.Add(new MinorActionData { m_type = MinorActionType.Reload, m_duration = attack.m_reloadTime });
    }
}

/// <summary>Reads the local player's input each frame and hands it to the player, as the game's controller does.</summary>
public class PlayerController : MonoBehaviour
{
    private Player m_character;

    private void Awake()
    {
        m_character = GetComponent<Player>();
    }

    private static float Axis(KeyCode plus, KeyCode minus) => (Input.GetKey(plus) ? 1f : 0f) - (Input.GetKey(minus) ? 1f : 0f);

    private void Update()
    {
        if (m_character != Player.m_localPlayer || m_character.IsDead()) return;
        var movedir = new Vector3(Axis(KeyCode.D, KeyCode.A) + Input.GetAxis("Horizontal"), 0f, Axis(KeyCode.W, KeyCode.S));
        m_character.SetControls(movedir, Input.GetKeyDown(KeyCode.Mouse0), Input.GetKey(KeyCode.Mouse0), false,
            Input.GetKeyDown(KeyCode.Mouse1), Input.GetKey(KeyCode.Mouse1), Input.GetKeyDown(KeyCode.Space), false,
            Input.GetKey(KeyCode.LeftShift), false);
        m_character.SetMouseLook(new Vector2(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y")));
    }
}
