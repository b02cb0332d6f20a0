// Stands in for the game's character visuals: VisEquipment (item instances in the hands and on the body),
// CharacterAnimEvent (head look-at), FootStep (the footstep check) and ZSyncAnimation (animator values).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
    public SkinnedMeshRenderer m_bodyModel;
    public Transform m_leftHand;
    public Transform m_rightHand;

    private GameObject m_rightItemInstance;
    private GameObject m_leftItemInstance;
    private GameObject m_helmetItemInstance;
    private List<GameObject> m_chestItemInstances = new List<GameObject>();

    /// <summary>The item's visual, its "attach" child, goes into the hand; the old one is removed.</summary>
    public void SetHandItem(bool left, GameObject prefab)
    {
        GameObject old = left ? m_leftItemInstance : m_rightItemInstance;
        if (old != null) Object.Destroy(old);
        GameObject instance = null;
        if (prefab != null)
        {
            Transform attach = prefab.transform.Find("attach");
            instance = Object.Instantiate(attach != null ? attach.gameObject : prefab, left ? m_leftHand : m_rightHand, false);
        }
        if (left) m_leftItemInstance = instance; else m_rightItemInstance = instance;
    }

    /// <summary>Chest armor: its skinned pieces go onto the body and follow the body's bones.</summary>
    public void SetChestItem(GameObject prefab)
    {
        foreach (GameObject old in m_chestItemInstances) Object.Destroy(old);
        m_chestItemInstances = new List<GameObject>();
        if (prefab == null) return;
        GameObject instance = Object.Instantiate(prefab, m_bodyModel.transform.parent, false);
        foreach (SkinnedMeshRenderer skin in instance.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            skin.bones = m_bodyModel.bones;
            skin.rootBone = m_bodyModel.rootBone;
        }
        m_chestItemInstances.Add(instance);
    }
}

public class ZSyncAnimation : MonoBehaviour
{
    private Animator m_animator;

    private void Awake()
    {
        m_animator = GetComponentInChildren<Animator>(true);
    }

    public void SetBool(string name, bool value) => m_animator.SetBool(name, value);
    public void SetFloat(string name, float value) => m_animator.SetFloat(name, value);
}

/// <summary>Turns the head toward where the character looks, through the animator's look-at weights.</summary>
public class CharacterAnimEvent : MonoBehaviour
{
    private Character m_character;
    private Animator m_animator;
    private Transform m_head;
    private bool m_headRotation = true;
    private float m_lookAtWeight = 0.5f;
    private float m_bodyLookWeight = 0.1f;
    private float m_headLookWeight = 1f;
    private float m_eyeLookWeight;
    private float m_lookClamp = 0.5f;
    private Vector3 m_headLookDir;

    private void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_animator = GetComponent<Animator>();
        m_head = m_animator.GetBoneTransform(HumanBodyBones.Head);
    }

    private void Update()
    {
        UpdateLookat();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateLookat()
    {
        if (!m_headRotation || m_head == null) return;
        if (m_character.m_eye != null) m_headLookDir = m_character.m_eye.forward;
        m_animator.SetLookAtWeight(m_lookAtWeight, m_bodyLookWeight, m_headLookWeight, m_eyeLookWeight, m_lookClamp);
    }
}

/// <summary>Counts a footstep each time the animator's footstep curve changes sign.</summary>
public class FootStep : MonoBehaviour
{
    private Animator m_animator;
    private float m_lastFootstep;

    /// <summary>stand-in only: the footsteps counted, and the animator the last check read.</summary>
    public int m_steps;
    public Animator m_lastRead;

    private void Awake()
    {
        m_animator = GetComponentInChildren<Animator>(true);
    }

    private void Update()
    {
        UpdateFootstepCurveTrigger(Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateFootstepCurveTrigger(float dt)
    {
        if (m_animator == null) return;
        m_lastRead = m_animator;
        float footstep = m_animator.GetFloat("footstep");
        if (footstep != 0f && Mathf.Sign(footstep) != Mathf.Sign(m_lastFootstep)) m_steps++;
        m_lastFootstep = footstep;
    }
}
