using System;
using Example;
using KinematicCharacterController;
using Unity.Mathematics;
using UnityEngine;
using Xunit;

// The stand-in's scene is static, so tests that build one must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Each test starts from an empty scene and runs characters the way the example does.
    /// </summary>
    public abstract class SceneTest
    {
        protected SceneTest()
        {
            Physics.Colliders.Clear();
        }

        protected static Collider Box(float3 center, float3 size, Quaternion? rotation = null)
        {
            var box = new Collider { center = center, size = size, rotation = rotation ?? Quaternion.identity };
            Physics.Colliders.Add(box);
            return box;
        }

        protected static Collider Floor() => Box(new float3(0f, -0.5f, 0f), new float3(40f, 1f, 40f));

        /// <summary>
        /// Runs the frames with the example's input; eachFrame sees every frame's results.
        /// </summary>
        protected static CharacterSystem Run(MotorJobData character, float3 walkVelocity, int frames, Action<MotorJobData, MotorHitData> eachFrame = null)
        {
            var system = new CharacterSystem(1);
            system.Motors[0] = character;
            for (int frame = 0; frame < frames; frame++)
            {
                system.Move(0, walkVelocity);
                system.Simulate();
                eachFrame?.Invoke(system.Motors[0], system.Hits[0]);
            }
            return system;
        }

        protected static void Near(float expected, float actual, float tolerance = 1e-3f)
        {
            Assert.InRange(actual, expected - tolerance, expected + tolerance);
        }

        protected static void Near(float3 expected, float3 actual, float tolerance = 1e-3f)
        {
            Near(expected.x, actual.x, tolerance);
            Near(expected.y, actual.y, tolerance);
            Near(expected.z, actual.z, tolerance);
        }
    }
}
