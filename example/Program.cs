// A few seconds of play: the host loads the plugin and the world, equips the crossbow and presses a few keys.
using System.IO;
using BepInEx.Logging;
using UnityEngine;

namespace VelraVia.Example
{
    public static class Program
    {
        public static void Main()
        {
            string config = Path.Combine(Path.GetTempPath(), "velravia-example");
            // Removing the folder and everything in it first means each run starts with no files
            // left there by an earlier run.
            if (Directory.Exists(config)) Directory.Delete(config, true);
            Host.Start(config);
            GameScene.Equip(GameScene.Crossbow);

            Step("standing, third person", 60);
            Press(KeyCode.Alpha9, "switch shoulder");
            // Input.Press keeps the key held until the matching Release, so the right mouse button
            // counts as held through all 40 frames of the next Step but as newly down only in the
            // first of them.
            Input.Press(KeyCode.Mouse1);
            Step("aiming with the block button", 40);
            Input.Release(KeyCode.Mouse1);
            Step("aim released", 40);
            Press(KeyCode.V, "first person key");
            Input.Press(KeyCode.W);
            Step("walking in first person", 60);
            Input.Release(KeyCode.W);
            Press(KeyCode.Mouse0, "shoot");
            Press(KeyCode.V, "first person key again");
            Press(KeyCode.Alpha0, "toggle key");

            System.Console.WriteLine("Messages shown top left:");
            foreach (string message in GameScene.Player.m_messages) System.Console.WriteLine("  " + message);
            Host.Stop();
            System.Console.WriteLine("Unloaded; log lines written: " + ManualLogSource.History.Count + ".");
        }

        /// <summary>
        /// Taps a key: it is held for exactly one frame and released, then 30 more frames run, so
        /// each printed line shows the state 31 frames after the press.
        /// </summary>
        private static void Press(KeyCode key, string what)
        {
            Input.Press(key);
            Engine.RunFrame();
            Input.Release(key);
            Step(what, 30);
        }

        /// <summary>
        /// Runs the frames, then prints the camera's position in world space and again in the local
        /// space of the player's m_eye transform, with the field of view to one decimal; the label
        /// is left-aligned in 32 columns so the lines stay in step.
        /// </summary>
        private static void Step(string what, int frames)
        {
            Engine.RunFrames(frames);
            Transform camera = GameScene.Camera.transform;
            Vector3 local = GameScene.Player.m_eye.InverseTransformPoint(camera.position);
            System.Console.WriteLine($"{what,-32} camera {camera.position}, from the eye {local}, field of view " +
                                     $"{camera.GetComponent<Camera>().fieldOfView:0.0}");
        }
    }
}
