/*
 * These tests check start-up and unload. After Start, the config file must have one header per
 * expected section and 143 entries matching the bound settings. Every game method in Patched must
 * carry a patch owned by the plugin's Guid, and the ready line must be logged with no patch
 * failures. Stopping the host must remove those patches. The second test enters first person, then
 * destroys the host's manager and expects the body, depth of field, viewmodel and strafe-steps
 * object to be restored at once.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.PostProcessing;
using UnityEngine.Rendering;
using Xunit;

namespace VelraVia.Tests
{
    public class StartTests : GameTest
    {
        /// <summary>
        /// The game methods the plugin is expected to patch, given by type and method name for Ours
        /// to look up.
        /// </summary>
        private static readonly (Type, string)[] Patched =
        {
            (typeof(Character), "Damage"), (typeof(Attack), "OnAttackTrigger"), (typeof(Attack), "FireProjectileBurst"),
            (typeof(Attack), "GetProjectileSpawnPoint"), (typeof(GameCamera), "UpdateCamera"),
            (typeof(GameCamera), "GetCameraPosition"), (typeof(GameCamera), "LateUpdate"), (typeof(Player), "FixedUpdate"),
            (typeof(Player), "SetControls"), (typeof(Humanoid), "GetAttackSpeedFactorMovement"),
            (typeof(Player), "AlwaysRotateCamera"), (typeof(Player), "SetMouseLook"), (typeof(Hud), "UpdateCrosshair"),
            (typeof(CharacterAnimEvent), "UpdateLookat"), (typeof(FootStep), "UpdateFootstepCurveTrigger"),
        };

        private static bool Ours(Type type, string name)
        {
            // GetPatchInfo gives null for a method that was never patched, so the null check
            // returns false instead of throwing. Owners lists the Harmony ids whose patches are on
            // the method.
            Patches info = Harmony.GetPatchInfo(AccessTools.Method(type, name));
            return info != null && info.Owners.Contains(Plugin.Guid);
        }

        [Fact]
        public void StartWritesEverySettingPatchesTheGameAndUnloadTakesThePatchesOff()
        {
            Start();
            string[] lines = File.ReadAllLines(ConfigFile);
            string[] sections = lines.Where(l => l.StartsWith("[")).ToArray();
            // Only the two characters after '[' are compared, and 06 is not among the sections
            // written to a fresh file.
            Assert.Equal(new[] { "01", "02", "03", "04", "05", "07", "08", "09", "10", "11", "12" },
                sections.Select(s => s.Substring(1, 2)));
            // Counts lines containing ' = ' that are not comments, meaning the entries, and the
            // count must equal the number of bound config values.
            Assert.Equal(143, lines.Count(l => !l.StartsWith("#") && l.Contains(" = ")));
            Assert.Equal(143, Plugin.Config.Values.Count);
            Assert.All(Patched, p => Assert.True(Ours(p.Item1, p.Item2), p.Item1.Name + "." + p.Item2));
            Assert.Contains(Log, l => l.Contains("VelraVia 1.4.1 is ready."));
            Assert.DoesNotContain(Log, l => l.Contains("not found") || l.Contains("Could not patch"));

            Example.Host.Stop();
            Assert.All(Patched, p => Assert.False(Ours(p.Item1, p.Item2), p.Item1.Name + "." + p.Item2));
        }

        [Fact]
        public void UnloadInFirstPersonPutsTheBodyDepthOfFieldAndViewsBack()
        {
            Start();
            GameScene.Equip(GameScene.Crossbow);
            Tap(KeyCode.V);
            Frames(10);
            Renderer body = Player.GetVisEquipment().m_bodyModel;
            PostProcessingProfile profile = GameScene.Camera.GetComponent<PostProcessingBehaviour>().profile;
            Transform view = GameObject.Find("VelraVia Viewmodel").transform;
            Assert.Equal(ShadowCastingMode.ShadowsOnly, body.shadowCastingMode);
            Assert.False(profile.depthOfField.enabled);
            Assert.NotEqual(0, view.childCount);
            Assert.NotNull(GameObject.Find("VelraVia Strafe Steps"));

            // No Frames call follows the destroy, so the body, profile, viewmodel children and
            // strafe-steps object must all be restored during the destroy itself.
            UnityEngine.Object.Destroy(Example.Host.Manager);
            Assert.Equal(ShadowCastingMode.On, body.shadowCastingMode);
            Assert.True(profile.depthOfField.enabled);
            Assert.Equal(0, view.childCount);
            Assert.Null(GameObject.Find("VelraVia Strafe Steps"));
        }
    }
}
