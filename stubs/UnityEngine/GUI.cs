// Stands in for Unity's immediate mode GUI: each DrawTexture of a frame is recorded, nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown, MouseUp, MouseMove, MouseDrag, KeyDown, KeyUp, ScrollWheel, Repaint, Layout }

    public class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
    }

    /// <summary>stand-in only: one recorded DrawTexture.</summary>
    public struct DrawCall
    {
        /// <summary>The rect as given, and as GUI.matrix placed it on the screen.</summary>
        public Rect rect;
        public Vector2 center;
        public float angle;
        public Color color;
        public Texture texture;
    }

    public static class GUI
    {
        /// <summary>stand-in only: what was drawn in this frame's OnGUI.</summary>
        public static readonly List<DrawCall> Drawn = new List<DrawCall>();

        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static void DrawTexture(Rect position, Texture image)
        {
            Vector3 right = matrix.MultiplyVector(Vector3.right);
            Drawn.Add(new DrawCall
            {
                rect = position,
                center = matrix.MultiplyPoint3x4(position.center),
                angle = Mathf.Atan2(right.y, right.x) * Mathf.Rad2Deg,
                color = color,
                texture = image,
            });
        }
    }

    public static class GUIUtility
    {
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Matrix4x4 turn = Matrix4x4.TRS(pivotPoint, Quaternion.Euler(0f, 0f, angle), Vector3.one)
                             * Matrix4x4.TRS(-(Vector3)pivotPoint, Quaternion.identity, Vector3.one);
            GUI.matrix = turn * GUI.matrix;
        }
    }
}
