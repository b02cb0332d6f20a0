// stand-in only: builds the game's scene for the host (the game loads it from its own scene files): the local
// player with a humanoid skeleton and body, the game camera, the HUD, the sun, and items to equip.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.PostProcessing;

/// <summary>
/// Builds a test world in one call to Build and keeps its pieces in static fields for other code to
/// reach. Build first makes an inactive "Prefabs" object and puts under it the projectile prefabs,
/// the ammo and weapon items that fire them, and the chest armor. It then makes the local player
/// from a bone table, wiring its avatar, animator parameters, skinned body, eye, equipment and
/// controller, and after that the camera, the HUD with its two crosshairs, and the sun. Equip uses
/// the player and items that Build sets, so it only works after Build. It unequips twice because
/// GetCurrentWeapon returns the right-hand item before the left-hand one, which empties both hands.
/// </summary>
public static class GameScene
{
    public static Player Player;
    public static GameCamera Camera;
    public static Hud Hud;
    public static Light Sun;
    public static ItemDrop.ItemData Crossbow, Bow, Staff, Sword, Bolt, Arrow;
    public static GameObject ChestArmor;

    /// <summary>The skeleton: bone name, parent name, place in the parent's space. Arms are out to the sides.</summary>
    private static readonly (string, string, Vector3)[] Skeleton =
    {
        ("Hips", "Visual", new Vector3(0f, 1f, 0f)),
        ("Spine", "Hips", new Vector3(0f, 0.1f, 0f)),
        ("Spine1", "Spine", new Vector3(0f, 0.15f, 0f)),
        ("Spine2", "Spine1", new Vector3(0f, 0.15f, 0f)),
        ("Neck", "Spine2", new Vector3(0f, 0.15f, 0f)),
        ("Head", "Neck", new Vector3(0f, 0.1f, 0f)),
        ("LeftShoulder", "Spine2", new Vector3(-0.08f, 0.1f, 0f)),
        ("LeftArm", "LeftShoulder", new Vector3(-0.12f, 0f, 0f)),
        ("LeftForeArm", "LeftArm", new Vector3(-0.28f, 0f, 0f)),
        ("LeftHand", "LeftForeArm", new Vector3(-0.25f, 0f, 0f)),
        ("RightShoulder", "Spine2", new Vector3(0.08f, 0.1f, 0f)),
        ("RightArm", "RightShoulder", new Vector3(0.12f, 0f, 0f)),
        ("RightForeArm", "RightArm", new Vector3(0.28f, 0f, 0f)),
        ("RightHand", "RightForeArm", new Vector3(0.25f, 0f, 0f)),
        ("LeftUpLeg", "Hips", new Vector3(-0.1f, -0.05f, 0f)),
        ("LeftLeg", "LeftUpLeg", new Vector3(0f, -0.45f, 0f)),
        ("LeftFoot", "LeftLeg", new Vector3(0f, -0.45f, 0f)),
        ("LeftToeBase", "LeftFoot", new Vector3(0f, -0.05f, 0.12f)),
        ("RightUpLeg", "Hips", new Vector3(0.1f, -0.05f, 0f)),
        ("RightLeg", "RightUpLeg", new Vector3(0f, -0.45f, 0f)),
        ("RightFoot", "RightLeg", new Vector3(0f, -0.45f, 0f)),
        ("RightToeBase", "RightFoot", new Vector3(0f, -0.05f, 0.12f)),
    };

    private static readonly (HumanBodyBones, string)[] HumanBones =
    {
        (HumanBodyBones.Hips, "Hips"), (HumanBodyBones.Spine, "Spine"), (HumanBodyBones.Chest, "Spine1"),
        (HumanBodyBones.UpperChest, "Spine2"), (HumanBodyBones.Neck, "Neck"), (HumanBodyBones.Head, "Head"),
        (HumanBodyBones.LeftShoulder, "LeftShoulder"), (HumanBodyBones.LeftUpperArm, "LeftArm"),
        (HumanBodyBones.LeftLowerArm, "LeftForeArm"), (HumanBodyBones.LeftHand, "LeftHand"),
        (HumanBodyBones.RightShoulder, "RightShoulder"), (HumanBodyBones.RightUpperArm, "RightArm"),
        (HumanBodyBones.RightLowerArm, "RightForeArm"), (HumanBodyBones.RightHand, "RightHand"),
        (HumanBodyBones.LeftUpperLeg, "LeftUpLeg"), (HumanBodyBones.LeftLowerLeg, "LeftLeg"),
        (HumanBodyBones.LeftFoot, "LeftFoot"), (HumanBodyBones.LeftToes, "LeftToeBase"),
        (HumanBodyBones.RightUpperLeg, "RightUpLeg"), (HumanBodyBones.RightLowerLeg, "RightLeg"),
        (HumanBodyBones.RightFoot, "RightFoot"), (HumanBodyBones.RightToes, "RightToeBase"),
    };

    private static readonly string[] Fingers = { "Index", "Middle", "Ring", "Pinky" };

    public static void Build()
    {
        var prefabs = new GameObject("Prefabs");
        prefabs.SetActive(false);
        GameObject bolt = ProjectilePrefab("bolt_projectile", prefabs, 3f, 0.005f, 60f);
        GameObject arrow = ProjectilePrefab("arrow_projectile", prefabs, 5f, 0.01f, 40f);
        GameObject fireball = ProjectilePrefab("staff_fireball_projectile", prefabs, 0f, 0f, 50f);

        Bolt = Item("BoltBone", ItemDrop.ItemData.ItemType.Ammo, Skills.SkillType.None, new Attack().Ranged(bolt, 0f, 0f, 1f, 1f), null, prefabs);
        Arrow = Item("ArrowWood", ItemDrop.ItemData.ItemType.Ammo, Skills.SkillType.None, new Attack().Ranged(arrow, 0f, 0f, 1f, 1f), null, prefabs);
        Crossbow = Item("CrossbowArbalest", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Crossbows,
            new Attack { m_recoilPushback = 5f }.Ranged(null, 120f, 120f, 2f, 2f), CrossbowMesh(), prefabs);
        Bow = Item("BowFineWood", ItemDrop.ItemData.ItemType.Bow, Skills.SkillType.Bows,
            new Attack { m_bowDraw = true, m_drawAnimationState = "bow_aim" }.Ranged(null, 60f, 2f, 20f, 1f), BowMesh(), prefabs);
        Staff = Item("StaffFireball", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.ElementalMagic,
            new Attack().Ranged(fireball, 40f, 40f, 1f, 1f), Box(0.05f, 0.05f, 1.6f), prefabs);
        Sword = Item("SwordIron", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Swords,
            new Attack { m_attackType = Attack.AttackType.Horizontal }, Box(0.05f, 0.02f, 1f), prefabs);

        Player = BuildPlayer();
        ChestArmor = new GameObject("ArmorIronChest");
        ChestArmor.transform.SetParent(prefabs.transform, false);
        var chest = new GameObject("chest").AddComponent<SkinnedMeshRenderer>();
        chest.transform.SetParent(ChestArmor.transform, false);
        chest.sharedMesh = Box(0.55f, 0.6f, 0.35f, new Vector3(0f, 1.35f, 0f));

        var cameraObject = new GameObject("Main Camera", typeof(UnityEngine.Camera));
        var profile = new PostProcessingProfile();
        profile.depthOfField.enabled = true;
        cameraObject.AddComponent<PostProcessingBehaviour>().profile = profile;
        Camera = cameraObject.AddComponent<GameCamera>();

        var hud = new GameObject("Hud");
        hud.SetActive(false);
        Hud = hud.AddComponent<Hud>();
        Hud.m_crosshair = Child("crosshair", hud.transform).AddComponent<Behaviour>();
        Hud.m_crosshairBow = Child("crosshair_bow", hud.transform).AddComponent<Behaviour>();
        hud.SetActive(true);

        var environment = new GameObject("_GameMain", typeof(EnvMan), typeof(Chat));
        Sun = Child("Sun", environment.transform).AddComponent<Light>();
        Sun.transform.rotation = Quaternion.Euler(50f, 30f, 0f);
        environment.GetComponent<EnvMan>().m_dirLight = Sun;
    }

    /// <summary>Takes the item into the hand, with its ammo, and the other weapon out of the hands.</summary>
    public static void Equip(ItemDrop.ItemData item)
    {
        Player.UnequipItem(Player.GetCurrentWeapon());
        Player.UnequipItem(Player.GetCurrentWeapon());
        if (item == null) return;
        Player.EquipItem(item);
        Player.m_ammoItem = item == Crossbow ? Bolt : item == Bow ? Arrow : null;
    }

    private static GameObject Child(string name, Transform parent)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent, false);
        return child;
    }

    private static Player BuildPlayer()
    {
        var root = new GameObject("Player");
        root.SetActive(false);
        root.layer = LayerMask.NameToLayer("character");
        var collider = root.AddComponent<BoxCollider>();
        collider.center = new Vector3(0f, 0.9f, 0f);
        collider.size = new Vector3(0.6f, 1.8f, 0.6f);

        GameObject visual = Child("Visual", root.transform);
        var bones = new Dictionary<string, Transform> { ["Visual"] = visual.transform };
        foreach ((string name, string parent, Vector3 place) in Skeleton) bones[name] = Bone(name, bones[parent], place);
        foreach (string side in new[] { "Left", "Right" })
        {
            float sign = side == "Left" ? -1f : 1f;
            for (int f = 0; f < Fingers.Length; f++)
            {
                Transform parent = bones[side + "Hand"];
                for (int joint = 1; joint <= 3; joint++)
                {
                    string name = side + "Hand" + Fingers[f] + joint;
                    Vector3 place = joint == 1 ? new Vector3(sign * 0.08f, 0f, 0.03f - f * 0.02f) : new Vector3(sign * 0.03f, 0f, 0f);
                    parent = bones[name] = Bone(name, parent, place);
                }
            }
        }

        var avatar = new Avatar { name = "PlayerAvatar" };
        foreach ((HumanBodyBones bone, string name) in HumanBones) avatar.bones[bone] = name;
        string[] fingerNames = { "Index", "Middle", "Ring", "Little" };
        for (int f = 0; f < fingerNames.Length; f++)
            for (int joint = 0; joint < 3; joint++)
            {
                string[] stage = { "Proximal", "Intermediate", "Distal" };
                foreach (string side in new[] { "Left", "Right" })
                    avatar.bones[(HumanBodyBones)System.Enum.Parse(typeof(HumanBodyBones), side + fingerNames[f] + stage[joint])] =
                        side + "Hand" + Fingers[f] + (joint + 1);
            }

        var animator = visual.AddComponent<Animator>();
        animator.avatar = avatar;
        animator.runtimeAnimatorController = new RuntimeAnimatorController
        {
            name = "PlayerController",
            parameters = new[]
            {
                Parameter("forward_speed", AnimatorControllerParameterType.Float),
                Parameter("sideway_speed", AnimatorControllerParameterType.Float),
                Parameter("slope_angle", AnimatorControllerParameterType.Float),
                Parameter("statef", AnimatorControllerParameterType.Float),
                Parameter("drawpercent", AnimatorControllerParameterType.Float),
                new AnimatorControllerParameter { name = "footstep", type = AnimatorControllerParameterType.Float, curve = true },
                Parameter("statei", AnimatorControllerParameterType.Int),
                Parameter("inWater", AnimatorControllerParameterType.Bool),
                Parameter("onGround", AnimatorControllerParameterType.Bool),
                Parameter("falling", AnimatorControllerParameterType.Bool),
                Parameter("crouching", AnimatorControllerParameterType.Bool),
                Parameter("encumbered", AnimatorControllerParameterType.Bool),
                Parameter("blocking", AnimatorControllerParameterType.Bool),
                Parameter("bow_aim", AnimatorControllerParameterType.Bool),
            },
        };
        visual.AddComponent<CharacterAnimEvent>();

        var body = Child("body", visual.transform).AddComponent<SkinnedMeshRenderer>();
        var skeleton = new List<Transform>(bones.Values);
        skeleton.Remove(visual.transform);
        body.bones = skeleton.ToArray();
        body.rootBone = bones["Hips"];
        body.sharedMesh = Box(0.5f, 1.8f, 0.3f, new Vector3(0f, 0.9f, 0f));
        body.sharedMesh.boneWeights = new BoneWeight[body.sharedMesh.vertexCount];
        var bindposes = new Matrix4x4[skeleton.Count];
        for (int i = 0; i < bindposes.Length; i++) bindposes[i] = skeleton[i].worldToLocalMatrix;
        body.sharedMesh.bindposes = bindposes;

        // The eye sits at the head but beside the skeleton: the player keeps it there and turns it to the look, so
        // a bone turned under it does not turn the look.
        Transform eye = Bone("EyePos", root.transform, bones["Head"].position + new Vector3(0f, 0.1f, 0.1f));
        root.AddComponent<ZSyncAnimation>();
        var equipment = root.AddComponent<VisEquipment>();
        equipment.m_bodyModel = body;
        equipment.m_leftHand = bones["LeftHand"];
        equipment.m_rightHand = bones["RightHand"];
        root.AddComponent<FootStep>();
        var player = root.AddComponent<Player>();
        player.m_eye = eye;
        root.AddComponent<PlayerController>();
        Player.m_localPlayer = player;
        root.SetActive(true);
        return player;
    }

    private static Transform Bone(string name, Transform parent, Vector3 place)
    {
        Transform bone = Child(name, parent).transform;
        bone.localPosition = place;
        return bone;
    }

    private static AnimatorControllerParameter Parameter(string name, AnimatorControllerParameterType type) =>
        new AnimatorControllerParameter { name = name, type = type };

    private static GameObject ProjectilePrefab(string name, GameObject prefabs, float gravity, float drag, float damage)
    {
        GameObject prefab = Child(name, prefabs.transform);
        var projectile = prefab.AddComponent<Projectile>();
        projectile.m_gravity = gravity;
        projectile.m_drag = drag;
        projectile.m_damage = damage;
        return prefab;
    }

    /// <summary>An item prefab named as the game names it, its visual under an "attach" child with a script,
    /// a collider and a joint as real items carry.</summary>
    private static ItemDrop.ItemData Item(string name, ItemDrop.ItemData.ItemType type, Skills.SkillType skill,
        Attack attack, Mesh mesh, GameObject prefabs)
    {
        GameObject prefab = Child(name, prefabs.transform);
        var drop = prefab.AddComponent<ItemDrop>();
        drop.m_itemData.m_dropPrefab = prefab;
        drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData
        {
            m_name = name, m_itemType = type, m_skillType = skill, m_attack = attack,
        };
        if (mesh != null)
        {
            GameObject attach = Child("attach", prefab.transform);
            attach.AddComponent<MeshFilter>().sharedMesh = mesh;
            attach.AddComponent<MeshRenderer>();
            attach.AddComponent<MonoBehaviour>();
            attach.AddComponent<BoxCollider>().size = mesh.bounds.size;
            attach.AddComponent<Joint>();
            attach.layer = LayerMask.NameToLayer("item");
        }
        return drop.m_itemData;
    }

    private static Mesh Box(float width, float height, float length) => Box(width, height, length, Vector3.zero);

    private static Mesh Box(float width, float height, float length, Vector3 center)
    {
        var vertices = new List<Vector3>();
        AddBox(vertices, center, new Vector3(width, height, length));
        return new Mesh { name = "box", vertices = vertices.ToArray() };
    }

    private static void AddBox(List<Vector3> vertices, Vector3 center, Vector3 size)
    {
        for (int corner = 0; corner < 8; corner++)
            vertices.Add(center + Vector3.Scale(size * 0.5f,
                new Vector3((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f)));
    }

    /// <summary>A stock along z from -0.98 to 0.72 with the limbs 1.27 wide across its front.</summary>
    private static Mesh CrossbowMesh()
    {
        var vertices = new List<Vector3>();
        AddBox(vertices, new Vector3(0f, 0.0125f, -0.13f), new Vector3(0.08f, 0.125f, 1.7f));
        AddBox(vertices, new Vector3(0f, 0.005f, 0.45f), new Vector3(1.27f, 0.03f, 0.06f));
        return new Mesh { name = "crossbow", vertices = vertices.ToArray() };
    }

    /// <summary>Two limbs bowed forward between tips 1.2 apart, and the string straight between the tips.</summary>
    private static Mesh BowMesh()
    {
        var vertices = new List<Vector3>();
        for (int i = 0; i <= 12; i++)
        {
            float y = -0.6f + i * 0.1f, bulge = 0.15f * (1f - y * y / 0.36f);
            vertices.Add(new Vector3(-0.01f, y, bulge));
            vertices.Add(new Vector3(0.01f, y, bulge));
            vertices.Add(new Vector3(0f, y, 0f));
        }
        return new Mesh { name = "bow", vertices = vertices.ToArray() };
    }
}
