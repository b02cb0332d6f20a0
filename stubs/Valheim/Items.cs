// Stands in for the game's items and ranged attacks: ItemDrop, Skills, Attack, Projectile (plain versions of the
// game's: a projectile attack spawns its projectile with spread and speed, and pushes the shooter back).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Skills
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, Crossbows }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum ItemType { None, OneHandedWeapon, Bow, Shield, Chest, Ammo, TwoHandedWeapon }

        public class SharedData
        {
            public string m_name;
            public ItemType m_itemType;
            public Skills.SkillType m_skillType;
            public Attack m_attack;
        }

        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
    }
}

public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None }

    public AttackType m_attackType;
    public string m_drawAnimationState = "";
    public bool m_bowDraw;
    public float m_drawDurationMin = 1f;
    public float m_reloadTime = 2f;
    public float m_recoilPushback;

    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;
    private ItemDrop.ItemData m_ammoItem;
    private bool m_useCharacterFacing;
    private float m_attackDrawPercentage;
    private float m_projectileAccuracy;
    private float m_projectileAccuracyMin;
    private float m_projectileVel;
    private float m_projectileVelMin;
    private AnimationCurve m_drawVelocityCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);
    private bool m_randomVelocity;
    private float m_launchAngle;
    private GameObject m_attackProjectile;

    /// <summary>stand-in only: the attack's numbers, as the item's data gives them.</summary>
    public Attack Ranged(GameObject projectile, float velocity, float velocityMin, float accuracy, float accuracyMin,
        float launchAngle = 0f)
    {
        m_attackType = AttackType.Projectile;
        m_attackProjectile = projectile;
        m_projectileVel = velocity;
        m_projectileVelMin = velocityMin;
        m_projectileAccuracy = accuracy;
        m_projectileAccuracyMin = accuracyMin;
        m_launchAngle = launchAngle;
        return this;
    }

    /// <summary>Readies the attack for the one who makes it.</summary>
    public void Start(Humanoid character, ItemDrop.ItemData weapon, ItemDrop.ItemData ammo, float drawPercentage)
    {
        m_character = character;
        m_weapon = weapon;
        m_ammoItem = ammo;
        m_attackDrawPercentage = drawPercentage;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAttackTrigger()
    {
        if (m_attackType == AttackType.Projectile) FireProjectileBurst();
    }

    /// <summary>Fires along the aim, turned at random within the spread, at the draw's speed, and pushes the shooter back.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FireProjectileBurst()
    {
        GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir);
        GameObject prefab = m_attackProjectile;
        float speed = m_projectileVel, speedMin = m_projectileVelMin;
        Attack ammo = m_ammoItem?.m_shared.m_attack;
        if (ammo != null && ammo.m_attackProjectile != null)
        {
            prefab = ammo.m_attackProjectile;
            speed += ammo.m_projectileVel;
            speedMin += ammo.m_projectileVelMin;
        }
        float draw = m_bowDraw ? m_attackDrawPercentage : 1f;
        float accuracy = Mathf.Lerp(m_projectileAccuracy, m_projectileAccuracyMin, draw);
        Vector3 side = Vector3.Cross(aimDir, Vector3.up).sqrMagnitude > 1e-6f ? Vector3.Cross(aimDir, Vector3.up) : Vector3.right;
        Vector3 spread = Quaternion.AngleAxis(Random.Range(0f, 360f), aimDir) * Quaternion.AngleAxis(Random.Range(0f, accuracy), side) * aimDir;
        if (m_bowDraw) speed = Mathf.Lerp(speedMin, speed, m_drawVelocityCurve.Evaluate(draw));
        if (prefab != null)
        {
            GameObject shot = Object.Instantiate(prefab);
            shot.transform.position = spawnPoint;
            shot.transform.rotation = Quaternion.LookRotation(spread);
            shot.GetComponent<Projectile>().Setup(m_character, spread * speed);
        }
        if (m_recoilPushback != 0f) m_character.ApplyPushback(-spread, m_recoilPushback);
    }

    /// <summary>From beside the shooter's eye, along where the shooter looks (or faces).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir)
    {
        Transform eye = m_character.m_eye;
        spawnPoint = eye.position + m_character.transform.right * 0.25f - Vector3.up * 0.2f;
        aimDir = m_useCharacterFacing ? m_character.transform.forward : eye.forward;
    }
}

/// <summary>A shot in flight: gravity, then drag against the square of its speed, each physics step; it hits the
/// first character other than its shooter on its path and is gone.</summary>
public class Projectile : MonoBehaviour
{
    public float m_gravity;
    public float m_drag;
    public float m_damage;
    public Vector3 m_vel;
    public Character m_owner;

    /// <summary>stand-in only: every shot fired, oldest first, for the host to find.</summary>
    public static readonly List<Projectile> s_fired = new List<Projectile>();

    public void Setup(Character owner, Vector3 velocity)
    {
        m_owner = owner;
        m_vel = velocity;
        s_fired.Add(this);
    }

    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        m_vel += Vector3.down * (m_gravity * dt);
        float speed = m_vel.magnitude;
        if (speed > 0.0001f) m_vel -= m_vel / speed * (speed * speed * m_drag * dt);
        Vector3 from = transform.position, step = m_vel * dt;
        transform.position += step;
        foreach (RaycastHit hit in Physics.RaycastAll(from, step, step.magnitude, ~0, QueryTriggerInteraction.Ignore)
                     .OrderBy(h => h.distance))
        {
            Character target = hit.collider.GetComponentInParent<Character>();
            if (target == null || target == m_owner) continue;
            target.Damage(new HitData { m_attacker = m_owner.GetZDOID(), m_damage = m_damage });
            Destroy(gameObject);
            return;
        }
    }
}
