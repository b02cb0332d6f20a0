// Test helpers: each test starts the plugin through the host's steps, in a process that looks fresh to it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using UnityEngine;
using VelraVia.Example;
using Xunit;

namespace VelraVia.Tests
{
    /// <summary>
    /// Puts every test in the "game" collection into one sequence, so no two of them touch the
    /// shared static fields at the same time.
    /// </summary>
    [CollectionDefinition("game", DisableParallelization = true)]
    public class GameCollection
    {
    }

    [Collection("game")]
    public abstract class GameTest : IDisposable
    {
        /// <summary>
        /// The snapshot, filled once per process: for each writable static field its value, and for
        /// each read-only collection field a List&lt;object&gt; of its items, with DictionaryEntry
        /// pairs for dictionaries.
        /// </summary>
        private static readonly List<(FieldInfo, object)> Statics = new List<(FieldInfo, object)>();
        /// <summary>
        /// A fresh GUID per test instance gives each test its own empty config folder.
        /// </summary>
        protected readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "velravia-test-" + Guid.NewGuid().ToString("N"));
        protected Plugin Plugin;

        /// <summary>The static state of the plugin and of the game, as a new process has it: plain fields by value,
        /// read-only collections by their contents.</summary>
        static GameTest()
        {
            foreach (Assembly assembly in new[] { typeof(Plugin).Assembly, typeof(Player).Assembly, typeof(ManualLogSource).Assembly })
                foreach (Type type in assembly.GetTypes())
                {
                    // Open generic types have no runnable class constructor and no readable static
                    // fields, so they are skipped.
                    if (type.ContainsGenericParameters) continue;
                    // Runs static initializers first, so the snapshot holds initialized values
                    // rather than defaults.
                    RuntimeHelpers.RunClassConstructor(type.TypeHandle);
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        // Constants have no storage to reset.
                        if (field.IsLiteral) continue;
                        object value = field.GetValue(null);
                        if (!field.IsInitOnly) Statics.Add((field, value));
                        else if (value is IDictionary dictionary)
                        {
                            var entries = new List<object>();
                            foreach (DictionaryEntry entry in dictionary) entries.Add(entry);
                            Statics.Add((field, entries));
                        }
                        else if (value is IEnumerable items && value.GetType().GetMethod("Clear") != null)
                            Statics.Add((field, items.Cast<object>().ToList()));
                    }
                }
        }

        /// <summary>
        /// xUnit builds a new instance for each test, so this restore runs before every test.
        /// </summary>
        protected GameTest()
        {
            Directory.CreateDirectory(ConfigDir);
            foreach ((FieldInfo field, object value) in Statics)
            {
                if (!field.IsInitOnly)
                {
                    field.SetValue(null, value);
                    continue;
                }
                object collection = field.GetValue(null);
                // The collection object stays the same; only its contents go back to the snapshot.
                collection.GetType().GetMethod("Clear").Invoke(collection, null);
                foreach (object item in (List<object>)value)
                {
                    // Dictionaries get their key and value back from each DictionaryEntry; other
                    // collections are refilled through their own Add method, found by reflection.
                    if (collection is IDictionary dictionary) dictionary.Add(((DictionaryEntry)item).Key, ((DictionaryEntry)item).Value);
                    else collection.GetType().GetMethod("Add").Invoke(collection, new[] { item });
                }
            }
        }

        /// <summary>
        /// Named after Plugin.Guid inside this test's folder.
        /// </summary>
        protected string ConfigFile => Path.Combine(ConfigDir, Plugin.Guid + ".cfg");

        /// <summary>Loads the plugin and the world, as the example does.</summary>
        protected Plugin Start(params string[] otherPlugins) => Plugin = Host.Start(ConfigDir, otherPlugins);

        protected static Player Player => GameScene.Player;
        protected static Camera Camera => GameScene.Camera.GetComponent<Camera>();
        protected static List<string> Log => ManualLogSource.History;

        protected static void Frames(int count) => Engine.RunFrames(count);

        /// <summary>
        /// The key is down for exactly one frame, then released without running another frame.
        /// </summary>
        protected static void Tap(KeyCode key)
        {
            Input.Press(key);
            Engine.RunFrame();
            Input.Release(key);
        }

        /// <summary>Turns the mouse wheel by notches (in when positive) for one frame.</summary>
        protected static void Wheel(float notches)
        {
            // Each notch is 0.1 on the axis, so Wheel(3) sets 0.3 and Wheel(-1) sets -0.1 before
            // the frame runs.
            Input.SetAxis("Mouse ScrollWheel", 0.1f * notches);
            Frames(1);
        }

        /// <summary>A box collider on the Default layer, as a wall.</summary>
        protected static GameObject Box(Vector3 center, Vector3 size)
        {
            var box = new GameObject("wall");
            box.transform.position = center;
            box.AddComponent<BoxCollider>().size = size;
            return box;
        }

        /// <summary>
        /// Compares the distance between the points, not each axis, against a default of 0.005.
        /// </summary>
        protected static void Near(Vector3 expected, Vector3 actual, float within = 0.005f) =>
            Assert.True((expected - actual).magnitude < within, $"expected {expected}, got {actual}");

        /// <summary>The camera's place in the eye's space: x right, y up, z along the look.</summary>
        protected static Vector3 FromEye => Player.m_eye.InverseTransformPoint(GameScene.Camera.transform.position);

        /// <summary>
        /// Stops the host first, then removes the test's config folder and everything in it.
        /// </summary>
        public void Dispose()
        {
            Host.Stop();
            Directory.Delete(ConfigDir, true);
        }
    }
}
