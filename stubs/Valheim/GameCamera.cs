// Stands in for the game's camera and what it reads: GameCamera (plain third-person camera with wheel zoom),
// ZInput, Floating (the water level), Utils.
using System.Runtime.CompilerServices;
using UnityEngine;

public static class ZInput
{
    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;
}

public enum LiquidType { Water, Tar, All = 10 }

public class Floating : MonoBehaviour
{
    /// <summary>stand-in only: the water surface's height everywhere, set by the host; far below means no water.</summary>
    public static float s_waterLevel = -10000f;

    /// <summary>
    /// Ignores the point, the wave factor and the liquid type and always returns the one static
    /// level, unlike the game, where the level is read at the given point.
    /// </summary>
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All) => s_waterLevel;
}

public static class Utils
{
    public static float SmoothStep(float edge0, float edge1, float x)
    {
        float t = Mathf.Clamp01((x - edge0) / (edge1 - edge0));
        return t * t * (3f - 2f * t);
    }
}

/// <summary>Behind the local player's eye along its look, at the wheel's zoom distance, stopped short of walls.</summary>
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public float m_maxDistance = 6f;
    public float m_maxDistanceBoat = 6f;
    public float m_zoomSens = 10f;

    private float m_distance = 4f;
    private float m_minDistance = 1f;
    private Camera m_camera;
    private Camera m_skyCamera;
    private float m_fov = 65f;
    private bool m_freeFly;
    private LayerMask m_blockCameraMask;
    private float m_minWaterDistance = 0.3f;
    private bool m_smoothYTilt;
    private float m_nearClipPlaneMin = 0.1f;
    private float m_nearClipPlaneMax = 0.5f;
    private bool m_waterClipping;
    private Vector3 m_3rdOffset = Vector3.zero;
    private float m_raycastWidth = 0.35f;

    private void Awake()
    {
        instance = this;
        m_camera = GetComponent<Camera>();
        m_camera.fieldOfView = m_fov;
        m_blockCameraMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool InFreeFly() => instance != null && instance.m_freeFly;

    /// <summary>stand-in only: the zoom distance, for the host to read.</summary>
    public float GetDistance() => m_distance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        UpdateCamera(Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCamera(float dt)
    {
        Player player = Player.m_localPlayer;
        if (m_freeFly || player == null || player.m_eye == null) return;
        float max = player.GetControlledShip() != null ? m_maxDistanceBoat : m_maxDistance;
        m_distance = Mathf.Clamp(m_distance - ZInput.GetMouseScrollWheel() * m_zoomSens, m_minDistance, max);
        GetCameraPosition(dt, out Vector3 pos, out Quaternion rot);
        transform.position = pos;
        transform.rotation = rot;
        m_camera.fieldOfView = m_fov;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GetCameraPosition(float dt, out Vector3 pos, out Quaternion rot)
    {
        Player player = Player.m_localPlayer;
        rot = player.m_eye.rotation;
        Vector3 eye = GetOffsetedEyePos();
        Vector3 back = rot * -Vector3.forward;
        float distance = m_distance;
        if (Physics.SphereCast(eye, m_raycastWidth, back, out RaycastHit hit, distance, m_blockCameraMask, QueryTriggerInteraction.Ignore))
            distance = hit.distance;
        pos = eye + back * distance;
    }

    private Vector3 GetOffsetedEyePos()
    {
        Player player = Player.m_localPlayer;
        return player.m_eye.position + player.m_eye.rotation * m_3rdOffset;
    }
}
