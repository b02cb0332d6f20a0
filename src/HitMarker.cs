/*
 * Detects the local player's hits and kills for crosshair feedback. A Harmony prefix on
 * Character.Damage reports each hit by the local player on another living character. A hit counts
 * as a sneak hit when the backstab bonus exceeds 1 and the target's AI is not alerted. Each hit
 * target is then watched for 0.6 s, and Update reports a kill if it dies or is destroyed within
 * that time.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace VelraVia
{
    internal static class HitMarker
    {
        /// <summary>
        /// One hit target and the seconds since its latest hit.
        /// </summary>
        private sealed class Watch
        {
            public Character Target;
            public float Time;
        }

        private const float WatchTime = 0.6f;

        private static readonly List<Watch> Watches = new List<Watch>();

        internal static void Apply(Harmony harmony)
        {
            Plugin.PatchMethod(harmony, typeof(Character), "Damage", typeof(HitMarker), nameof(BeforeDamage), null, Priority.Normal);
        }

        /// <summary>
        /// Runs before damage is applied, so the health check sees the target's state before this
        /// hit.
        /// </summary>
        private static void BeforeDamage(Character __instance, HitData hit)
        {
            Player player = Player.m_localPlayer;
            if (!Plugin.Enabled.Value
                || player == null
                || hit == null
                || __instance == null
                || __instance == player
                || !hit.m_attacker.Equals(player.GetZDOID())
                || __instance.IsDead()
                || __instance.GetHealth() <= 0f)
                return;

            BaseAI ai = __instance.GetBaseAI();
            Crosshair.OnHit(hit.m_backstabBonus > 1f && ai != null && !ai.IsAlerted());

            // A repeat hit restarts the target's timer instead of adding a second watch.
            foreach (Watch watch in Watches)
                if (watch.Target == __instance)
                {
                    watch.Time = 0f;
                    return;
                }
            Watches.Add(new Watch { Target = __instance });
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not skip entries; a destroyed target also counts as a
        /// kill.
        /// </summary>
        internal static void Update(float dt)
        {
            for (int i = Watches.Count - 1; i >= 0; i--)
            {
                Watch watch = Watches[i];
                watch.Time += dt;

                Character target = watch.Target;
                if (target == null || target.IsDead() || target.GetHealth() <= 0f)
                {
                    Watches.RemoveAt(i);
                    Crosshair.OnKill();
                }
                else if (watch.Time > WatchTime)
                    Watches.RemoveAt(i);
            }
        }

        internal static void Clear()
        {
            Watches.Clear();
        }
    }
}
