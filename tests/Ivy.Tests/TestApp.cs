/*
 * Test helpers that give each test a fresh temporary data folder, reset the player loop and put
 * every assignable static field of the app's assembly back to its snapshot before starting the
 * app, then step the loop until a condition holds. Tests run one at a time because they all share
 * this static state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ivy.Tests
{
    // Starts the app as the example does, each time on a fresh player loop with the app's static
    // state as it was at load.
    public static class TestApp
    {
        // Nothing listens here, so a request finds no server.
        public const string NoServer = "http://127.0.0.1:9/";

        /// <summary>
        /// Null until the first Start, which fills it with each field's value at that moment.
        /// </summary>
        static Dictionary<FieldInfo, object> initial;

        public static string NewDataFolder()
        {
            return Directory.CreateTempSubdirectory("ivy-app").FullName;
        }

        public static GameObject Start(string dataFolder, string serverUrl = NoServer, string region = "bg")
        {
            Player.Reset();
            // Open generic types are skipped, since their static fields can't be read without type
            // arguments; consts and readonly fields are left out.
            IEnumerable<FieldInfo> statics = typeof(Cloud).Assembly.GetTypes().Where(t => !t.ContainsGenericParameters)
                .SelectMany(t => t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Where(f => !f.IsLiteral && !f.IsInitOnly);
            // The snapshot is taken only once, so every later call rolls back to it.
            if (initial == null) initial = statics.ToDictionary(f => f, f => f.GetValue(null));
            foreach (var pair in initial) pair.Key.SetValue(null, pair.Value);
            return Program.Start(region, dataFolder, serverUrl);
        }

        public static void RunUntil(Func<bool> condition, float seconds = 10)
        {
            // Fails the test with "timed out" if the condition is still false after the given
            // seconds.
            Assert.True(Player.RunUntil(condition, seconds), "timed out");
        }

        public static T Screen<T>() where T : Ivy.Screen
        {
            return Scene.Get<T>();
        }

        public static bool Shown<T>() where T : Ivy.Screen
        {
            // False if the screen or any of its parents is inactive.
            return Scene.Get<T>().gameObject.activeInHierarchy;
        }
    }
}
