/*
 * Removes crossbow pushback from the local player's attacks when the pushback setting is off.
 * Apply hooks two Attack methods with the same prefix and postfix. Remove saves the original value
 * in Harmony's per-call __state and zeroes the field. PutBack restores the saved value once the
 * original method has finished.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace VelraVia
{
    // Crossbow pushback setting. While the local player attacks with a crossbow, the attack's
    // recoilPushback is zeroed for the patched call and put back right after it.
    internal static class Recoil
    {
        /// <summary>
        /// The two targets are patched on their own, so if one method is missing, the other still
        /// gets its prefix and postfix.
        /// </summary>
        internal static void Apply(Harmony harmony)
        {
            Patch(harmony, "OnAttackTrigger");
            Patch(harmony, "FireProjectileBurst");
        }

        private static void Patch(Harmony harmony, string methodName)
        {
            try
            {
                MethodInfo method = AccessTools.Method(typeof(Attack), methodName);
                if (method == null)
                {
                    Plugin.Log.LogError("Attack." + methodName + " not found. Valheim may have changed; the crossbow pushback setting is off there.");
                    return;
                }

                // Priority.First runs Remove before other prefixes and Priority.Last runs PutBack
                // after other postfixes, so every other patch on the call sees the zeroed
                // pushback.
                HarmonyMethod before = new HarmonyMethod(typeof(Recoil).GetMethod(nameof(Remove), BindingFlags.Static | BindingFlags.NonPublic)) { priority = Priority.First };
                HarmonyMethod after = new HarmonyMethod(typeof(Recoil).GetMethod(nameof(PutBack), BindingFlags.Static | BindingFlags.NonPublic)) { priority = Priority.Last };
                harmony.Patch(method, prefix: before, postfix: after);
            }
            catch (Exception exception)
            {
                Plugin.Log.LogError("Could not patch Attack." + methodName + ": " + exception);
            }
        }

        private static void Remove(Attack __instance, Humanoid ___m_character, ItemDrop.ItemData ___m_weapon, out float __state)
        {
            // -1 tells PutBack to leave the field alone. It stays -1 whenever the setting keeps
            // the pushback, the attacker is not the local player, or the weapon is not a crossbow.
            __state = -1f;
            if (__instance == null || Plugin.CrossbowPushback.Value || !Plugin.Enabled.Value || ___m_character == null || ___m_character != Player.m_localPlayer || ___m_weapon == null || ___m_weapon.m_shared == null || ___m_weapon.m_shared.m_skillType != Skills.SkillType.Crossbows)
            {
                return;
            }

            // A pushback that is already zero needs no restoring, so the state stays -1.
            if (__instance.m_recoilPushback == 0f)
            {
                return;
            }

            __state = __instance.m_recoilPushback;
            __instance.m_recoilPushback = 0f;
        }

        private static void PutBack(Attack __instance, float __state)
        {
            // Harmony hands the prefix's __state to this postfix for the same call.
            if (__instance == null || __state < 0f)
            {
                return;
            }

            __instance.m_recoilPushback = __state;
        }
    }
}
