// Stand-in for the Unity engine (UnityEngine): Animator, holding its parameters, speed and IK goals; there is no state machine and it animates nothing.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AvatarIKGoal
    {
        LeftFoot = 0,
        RightFoot = 1,
        LeftHand = 2,
        RightHand = 3
    }

    public struct AnimatorStateInfo
    {
        public float normalizedTime;
    }

    public class Animator : Behaviour
    {
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            // Always a zeroed state, so normalizedTime is 0 whatever the layer; Unity reports how
            // far the layer's current state has played.
            return new AnimatorStateInfo();
        }

        private Dictionary<int, float> floats = new Dictionary<int, float>();
        private Dictionary<int, int> integers = new Dictionary<int, int>();
        private Dictionary<int, bool> bools = new Dictionary<int, bool>();
        private Dictionary<AvatarIKGoal, Vector3> ikPositions = new Dictionary<AvatarIKGoal, Vector3>();
        private Dictionary<AvatarIKGoal, Quaternion> ikRotations = new Dictionary<AvatarIKGoal, Quaternion>();
        private Dictionary<AvatarIKGoal, float> ikPositionWeights = new Dictionary<AvatarIKGoal, float>();
        private Dictionary<AvatarIKGoal, float> ikRotationWeights = new Dictionary<AvatarIKGoal, float>();

        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }

        /// <summary>A stable hash of a parameter or state name (FNV-1a over its UTF-16 code units).</summary>
        public static int StringToHash(string name)
        {
            unchecked
            {
                var hash = 2166136261u;
                foreach (var c in name)
                {
                    hash = (hash ^ (c & 0xFFu)) * 16777619u;
                    hash = (hash ^ ((uint)c >> 8)) * 16777619u;
                }
                return (int)hash;
            }
        }

        public void SetFloat(string name, float value)
        {
            SetFloat(StringToHash(name), value);
        }

        public void SetFloat(int id, float value)
        {
            floats[id] = value;
        }

        /// <summary>Moves the value towards the target as a first-order lag with time constant dampTime over deltaTime.</summary>
        public void SetFloat(int id, float value, float dampTime, float deltaTime)
        {
            if (dampTime <= 0f)
            {
                SetFloat(id, value);
                return;
            }
            floats.TryGetValue(id, out var current);
            floats[id] = current + (value - current) * (1f - System.MathF.Exp(-Mathf.Max(0f, deltaTime) / dampTime));
        }

        public void SetInteger(int id, int value)
        {
            integers[id] = value;
        }

        public int GetInteger(int id)
        {
            return integers.TryGetValue(id, out var value) ? value : 0;
        }

        public void SetBool(string name, bool value)
        {
            SetBool(StringToHash(name), value);
        }

        public void SetBool(int id, bool value)
        {
            bools[id] = value;
        }

        /// <summary>A trigger is held as set: no state machine consumes it.</summary>
        public void SetTrigger(string name)
        {
            SetTrigger(StringToHash(name));
        }

        public void SetTrigger(int id)
        {
            bools[id] = true;
        }

        public void SetIKPosition(AvatarIKGoal goal, Vector3 goalPosition)
        {
            ikPositions[goal] = goalPosition;
        }

        public void SetIKPositionWeight(AvatarIKGoal goal, float value)
        {
            ikPositionWeights[goal] = Mathf.Clamp01(value);
        }

        public void SetIKRotation(AvatarIKGoal goal, Quaternion goalRotation)
        {
            ikRotations[goal] = goalRotation;
        }

        public void SetIKRotationWeight(AvatarIKGoal goal, float value)
        {
            ikRotationWeights[goal] = Mathf.Clamp01(value);
        }

        /// <summary>Sets the animator back to its start: the parameters and IK goals set are dropped.</summary>
        public void Rebind()
        {
            floats.Clear();
            integers.Clear();
            bools.Clear();
            ikPositions.Clear();
            ikRotations.Clear();
            ikPositionWeights.Clear();
            ikRotationWeights.Clear();
        }

        /// <summary>Evaluates the animator for a time step; there is nothing to evaluate.</summary>
        public void Update(float deltaTime)
        {
        }

        internal override void ResetForClone()
        {
            base.ResetForClone();
            floats = new Dictionary<int, float>(floats);
            integers = new Dictionary<int, int>(integers);
            bools = new Dictionary<int, bool>(bools);
            ikPositions = new Dictionary<AvatarIKGoal, Vector3>(ikPositions);
            ikRotations = new Dictionary<AvatarIKGoal, Quaternion>(ikRotations);
            ikPositionWeights = new Dictionary<AvatarIKGoal, float>(ikPositionWeights);
            ikRotationWeights = new Dictionary<AvatarIKGoal, float>(ikRotationWeights);
        }
    }
}
