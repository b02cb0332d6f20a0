/*
 * Enumerations of the option values for camera placement, shoulder side, ranged camera, crosshair
 * shape and visibility, aim button behaviour, and sprinting while aiming.
 */
namespace VelraVia
{
    internal enum CameraMode { Dynamic, Shoulder, Centered, Vanilla }

    internal enum ShoulderSide { Right, Left }

    internal enum RangedCameraMode { Shoulder, Dynamic, Centered, SameAsCameraMode }

    internal enum CrosshairStyle
    {
        None, Dot, Cross, CrossDot, Circle, CircleDot, Chevron, TShape, Brackets
    }

    internal enum CrosshairUse { Off, FirstPerson, Everywhere }

    internal enum AimButtonMode { Hold, Toggle }

    internal enum SprintRule { EndsAim, Blocked }

}
