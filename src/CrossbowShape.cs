using UnityEngine;

namespace VelraVia
{
    /// <summary>
    /// The measured shape of a crossbow model: how its frame is turned and
    /// where its parts lie.
    /// </summary>
    internal sealed class CrossbowShape
    {
        public string Name;
        /// <summary>The angle the frame is turned by about the vertical axis.</summary>
        public float Yaw;
        public float Roll;
        public float Mid;
        public float Rail;
        public float Under;
        public float Rear;
        public float Front;
        public float Limbs;
        public float Width;
        public float ForeZ;
        public float ForeY;
        public bool Measured;

        /// <summary>An extra rotation applied on top of the measured angles.</summary>
        public Quaternion Extra = Quaternion.identity;

        public CrossbowShape Copy()
        {
            // Every field is a value or a string, so the copy shares nothing that can change.
            return (CrossbowShape)MemberwiseClone();
        }

        /// <summary>
        /// The rotation that undoes the frame's yaw and roll, after the
        /// extra rotation.
        /// </summary>
        public Quaternion ToCanon
        {
            // Applied to a vector, the roll acts first, then the yaw, and Extra last.
            get { return Extra * Quaternion.Euler(0, -Yaw, 0) * Quaternion.Euler(0, 0, -Roll); }
        }

        /// <summary>
        /// The sight point on the model's axis, at the middle and the rail.
        /// </summary>
        public Vector3 Sight
        {
            // The point lies on the model's axis, so its z is always 0.
            get { return new Vector3(Mid, Rail, 0); }
        }
    }
}
