using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Client.Game;
using Client.MonoBehaviours;
using UnityEngine;
using Xunit;

namespace Client.Tests
{
    /// <summary>
    /// A match played alone, as Main plays one: the test lays out the scene objects the game looks up, a SinglePlayerGameManger is
    /// driven through Load() until InitComplete, and then a scene object updates it each frame. Every exception logged is kept.
    /// </summary>
    internal sealed class Match : IDisposable
    {
        /// <summary>
        /// Holds only logs of type Exception, each as its message and stack trace;
        /// AssertNoException fails with all of them joined by blank lines.
        /// </summary>
        private readonly List<string> exceptions = new List<string>();

        internal Match(GameManager.GameMode mode, Action layOutScene = null)
        {
            // Reset here and again in Dispose, so each match starts from the same engine loop
            // state whatever an earlier test left behind.
            EngineLoop.Reset();
            // A fresh directory for each match ("N" gives the Guid as 32 hex digits without
            // dashes), so nothing saved by another match is read back.
            Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "match-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Application.persistentDataPath);
            // Subscribed before the game is built, so exceptions logged during Load are kept too.
            // Dispose unsubscribes.
            Application.logMessageReceived += OnLog;
            // Fixed seed, so the game's random draws repeat from run to run.
            UnityEngine.Random.InitState(7);

            // The match scene: a map of 200 m square around the origin, flat ground, and a camera on a rig, which the camera controller moves.
            var world = new GameObject("World").AddComponent<World>();
            world.left = world.bottom = -100f;
            world.right = world.top = 100f;
            var ground = new GameObject("Ground").AddComponent<BoxCollider>();
            // A 1 m thick box centred half a metre down, so its top face lies at y = 0.
            ground.transform.position = new Vector3(0f, -0.5f, 0f);
            ground.size = new Vector3(200f, 1f, 200f);
            // The MainCamera tag is what Camera.main looks for.
            var camera = new GameObject("Main Camera", typeof(Camera)) { tag = "MainCamera" };
            camera.transform.SetParent(new GameObject("CameraRig").transform);
            // Runs before the manager is built, so whatever it places is already in the scene when
            // Load looks it up.
            layOutScene?.Invoke();

            try
            {
                Game = new SinglePlayerGameManger(mode);
                while (!Game.InitComplete)
                    Game.Load();
            }
            catch
            {
                // The caller's using never receives the object when the constructor throws, so the
                // log handler and engine loop are released here before rethrowing.
                Dispose();
                throw;
            }
            // Added only once loading is complete, so Update never reaches a half-loaded game.
            new GameObject("Main").AddComponent<Driver>().game = Game;
        }

        internal SinglePlayerGameManger Game { get; }
        internal AvatarController Local => Game.AvatarManager.LocalAvatar;

        /// <summary>Runs frames of the given length for the given time.</summary>
        internal void Run(float seconds, float frame = 1f / 30f)
        {
            // With the default frame, Run(2f) steps about 60 frames; float summing can add one
            // more.
            for (var t = 0f; t < seconds; t += frame)
                EngineLoop.Step(frame);
        }

        /// <summary>Runs frames until the condition holds, failing after the given game time.</summary>
        internal void RunUntil(Func<bool> done, float maxSeconds, float frame = 1f / 30f)
        {
            // The condition is checked before each step, so nothing runs if it already holds. The
            // limit is game time, not wall time.
            for (var t = 0f; !done(); t += frame)
            {
                Assert.True(t < maxSeconds, "not within " + maxSeconds + " s of game time");
                EngineLoop.Step(frame);
            }
        }

        internal void AssertNoException()
        {
            Assert.True(exceptions.Count == 0, string.Join("\n\n", exceptions));
        }

        internal static GameObject Place(string name, Vector3 position, float yaw = 0f)
        {
            var go = new GameObject(name);
            go.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));
            return go;
        }

        /// <summary>What the physics engine does when a body hits something: it hands the collision to the body's scripts.</summary>
        internal static void Collide(GameObject body, Vector3 relativeVelocity)
        {
            var collision = new Collision(relativeVelocity, new ContactPoint { point = body.transform.position, normal = -relativeVelocity.normalized });
            // Found whatever its access, as Unity finds message methods. Scripts without one are
            // skipped by the ?.
            foreach (var script in body.GetComponents<MonoBehaviour>())
                script.GetType().GetMethod("OnCollisionEnter", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
                    ?.Invoke(script, new object[] { collision });
        }

        public void Dispose()
        {
            Application.logMessageReceived -= OnLog;
            EngineLoop.Reset();
        }

        private void OnLog(string condition, string stackTrace, LogType type)
        {
            // Errors and warnings are ignored; only exceptions fail AssertNoException.
            if (type == LogType.Exception)
                exceptions.Add(condition + "\n" + stackTrace);
        }

        /// <summary>Updates the game in the player loop, as Main does in the Game state.</summary>
        private sealed class Driver : MonoBehaviour
        {
            internal GameManager game;

            private void Update()
            {
                game.Update();
            }

            private void LateUpdate()
            {
                game.LateUpdate();
            }
        }
    }
}
