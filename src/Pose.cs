/*
 * Two structs with identical fields, each pairing a position vector with a rotation quaternion.
 */
using UnityEngine;

namespace VelraVia
{
    internal struct Pose
    {
        public Vector3 Pos;
        public Quaternion Rot;
    }

    internal struct HandPose
    {
        public Vector3 Pos;
        public Quaternion Rot;
    }
}
