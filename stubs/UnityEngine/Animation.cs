// Stands in for Unity's Animator: parameters from its controller, humanoid bones through its Avatar, the flags the
// code sets. No animation is played: bones stay where the scene or the code puts them.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum AnimatorUpdateMode { Normal, AnimatePhysics, UnscaledTime }

    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw,
        LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal, LeftIndexProximal, LeftIndexIntermediate,
        LeftIndexDistal, LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal, LeftRingProximal,
        LeftRingIntermediate, LeftRingDistal, LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
        RightThumbProximal, RightThumbIntermediate, RightThumbDistal, RightIndexProximal, RightIndexIntermediate,
        RightIndexDistal, RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal, RightRingProximal,
        RightRingIntermediate, RightRingDistal, RightLittleProximal, RightLittleIntermediate, RightLittleDistal,
        UpperChest, LastBone
    }

    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
        public float defaultFloat;
        public int defaultInt;
        public bool defaultBool;

        /// <summary>stand-in only: the value comes from an animation curve, so scripts cannot set it.</summary>
        public bool curve;

        public int nameHash => Animator.StringToHash(name);
    }

    public class RuntimeAnimatorController : Object
    {
        /// <summary>stand-in only: the parameters the controller declares.</summary>
        public AnimatorControllerParameter[] parameters = new AnimatorControllerParameter[0];
    }

    /// <summary>A humanoid avatar: which transform, by name, plays each human bone.</summary>
    public class Avatar : Object
    {
        /// <summary>stand-in only: the bone map, as the model's import gives it.</summary>
        public readonly Dictionary<HumanBodyBones, string> bones = new Dictionary<HumanBodyBones, string>();

        public bool isHuman => bones.Count > 0;
    }

    public class Animator : Behaviour
    {
        private RuntimeAnimatorController _controller;
        private Dictionary<int, object> _values = new Dictionary<int, object>();

        public Avatar avatar;
        public AnimatorCullingMode cullingMode;
        public AnimatorUpdateMode updateMode;
        public bool fireEvents = true;
        public bool applyRootMotion;
        public bool keepAnimatorStateOnDisable;
        public float speed = 1f;

        /// <summary>stand-in only: the weights the last SetLookAtWeight gave.</summary>
        public float lookAtWeight, lookAtBodyWeight, lookAtHeadWeight, lookAtEyesWeight, lookAtClampWeight;

        public static int StringToHash(string name)
        {
            // FNV-1a over the UTF-8 bytes.
            uint hash = 2166136261;
            foreach (byte b in Encoding.UTF8.GetBytes(name ?? "")) hash = (hash ^ b) * 16777619;
            return (int)hash;
        }

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => _controller;
            set
            {
                _controller = value;
                Rebind();
            }
        }

        public bool isHuman => avatar != null && avatar.isHuman;

        public AnimatorControllerParameter[] parameters =>
            _controller == null ? new AnimatorControllerParameter[0] : (AnimatorControllerParameter[])_controller.parameters.Clone();

        /// <summary>Back to the controller's defaults.</summary>
        public void Rebind()
        {
            _values = new Dictionary<int, object>();
            foreach (AnimatorControllerParameter p in parameters)
                _values[p.nameHash] = p.type == AnimatorControllerParameterType.Float ? p.defaultFloat
                    : p.type == AnimatorControllerParameterType.Int ? p.defaultInt : (object)p.defaultBool;
        }

        internal override void Cloned()
        {
            _values = new Dictionary<int, object>(_values);
        }

        private AnimatorControllerParameter Parameter(int hash)
        {
            foreach (AnimatorControllerParameter p in parameters)
                if (p.nameHash == hash) return p;
            return null;
        }

        private T Get<T>(int hash) => _values.TryGetValue(hash, out object value) && value is T typed ? typed : default;

        private void Set(int hash, object value)
        {
            // A parameter the controller does not declare is ignored without a message, and a
            // value of any type replaces the stored one, so SetFloat on a bool parameter makes
            // GetBool return false afterwards; Unity logs a warning in both cases and keeps the
            // parameter's type.
            if (_values.ContainsKey(hash)) _values[hash] = value;
        }

        public float GetFloat(int id) => Get<float>(id);
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public bool GetBool(int id) => Get<bool>(id);
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public int GetInteger(int id) => Get<int>(id);
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public void SetFloat(int id, float value) => Set(id, value);
        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
        public void SetBool(int id, bool value) => Set(id, value);
        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public void SetInteger(int id, int value) => Set(id, value);
        public void SetInteger(string name, int value) => SetInteger(StringToHash(name), value);

        public bool IsParameterControlledByCurve(int id) => Parameter(id)?.curve ?? false;
        public bool IsParameterControlledByCurve(string name) => IsParameterControlledByCurve(StringToHash(name));

        /// <summary>The transform under this animator that the avatar maps to the bone.</summary>
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (!isHuman || !avatar.bones.TryGetValue(humanBoneId, out string boneName)) return null;
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
                if (t.name == boneName) return t;
            return null;
        }

        /// <summary>
        /// Only records the weights, whenever it is called; Unity applies look-at weights only when
        /// they are set from OnAnimatorIK.
        /// </summary>
        public void SetLookAtWeight(float weight, float bodyWeight, float headWeight, float eyesWeight, float clampWeight)
        {
            lookAtWeight = weight;
            lookAtBodyWeight = bodyWeight;
            lookAtHeadWeight = headWeight;
            lookAtEyesWeight = eyesWeight;
            lookAtClampWeight = clampWeight;
        }
    }

    public struct Keyframe
    {
        public float time, value;

        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    /// <summary>Keys joined by straight lines, held flat past the ends.</summary>
    public class AnimationCurve
    {
        public Keyframe[] keys;

        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));

        public int length => keys.Length;

        /// <summary>
        /// Straight lines between all keys; Unity interpolates with each key's tangents, so keys
        /// made with new Keyframe(time, value), whose tangents are zero, ease in and out there,
        /// while Linear gives the same straight line in both.
        /// </summary>
        public float Evaluate(float time)
        {
            if (keys.Length == 0) return 0f;
            if (time <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
                if (time <= keys[i].time)
                    return Mathf.Lerp(keys[i - 1].value, keys[i].value, Mathf.InverseLerp(keys[i - 1].time, keys[i].time, time));
            return keys[keys.Length - 1].value;
        }
    }
}
