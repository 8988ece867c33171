/*
 * Runs the character controller's ground stability, interpolation and transform-writing jobs on
 * hand-built inputs and checks what they write. Jobs either run through Run or are driven one
 * index at a time through Execute with a fresh TransformAccess. Their inputs come from
 * NativeArrays filled by the Array helper.
 */
using KinematicCharacterController;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Jobs;
using Xunit;

namespace Tests
{
    public class TransformTests : SceneTest
    {
        [Theory]
        [InlineData(0f, 1f, 0f, 0f, 1f, 0f, 0.707f, true)]
        [InlineData(0f, 3f, 0f, 0f, 0.866f, 0.5f, 0.707f, true)]
        [InlineData(0f, 1f, 0f, 0f, 0.5f, 0.866f, 0.707f, false)]
        public void GroundIsStableWhenTheNormalsCosineReachesTheLimit(float upX, float upY, float upZ, float nX, float nY, float nZ, float maxSlopeAngleCos, bool stable)
        {
            // The normals are doubled and one up vector has length 3, so these cases expect the
            // test to compare directions only. Cosines of 1 and 0.866 reach 0.707, while 0.5 falls
            // short.
            var job = new GroundStabilityJob
            {
                CharacterUp = new float3(upX, upY, upZ),
                Normal = new float3(nX, nY, nZ) * 2f,
                MaxSlopeAngleCos = maxSlopeAngleCos,
                IsStable = new NativeArray<bool>(1, Allocator.Persistent),
            };

            job.Run();

            Assert.Equal(stable, job.IsStable[0]);
        }

        [Fact]
        public void InterpolationBlendsTheInitialAndTargetPoses()
        {
            // With T at 0.5, the position should land halfway at (1, 2, 0) and the rotation at 45
            // degrees about the up axis.
            var job = new CharacterInterpolationJob
            {
                T = 0.5f,
                InitialPositions = Array(new float3(0f, 0f, 0f)),
                InitialRotations = Array(quaternion.identity),
                TargetPositions = Array(new float3(2f, 4f, 0f)),
                TargetRotations = Array<quaternion>(Quaternion.AngleAxis(90f, Vector3.up)),
            };
            var transform = new TransformAccess();

            job.Execute(0, transform);

            Near(new float3(1f, 2f, 0f), transform.position);
            Quaternion expected = Quaternion.AngleAxis(45f, Vector3.up);
            // A rotation about the up axis has only its y and w components nonzero, so those two
            // identify it.
            Near(expected.y, transform.rotation.y);
            Near(expected.w, transform.rotation.w);
        }

        [Fact]
        public void BothTransformJobsWriteEachIndexsPose()
        {
            NativeArray<float3> positions = Array(new float3(1f, 2f, 3f), new float3(4f, 5f, 6f));
            NativeArray<quaternion> rotations = Array(quaternion.identity, (quaternion)Quaternion.AngleAxis(90f, Vector3.up));
            var set = new SetTransformJob { Positions = positions, Rotations = rotations };
            var postSim = new PostSimSetTransformJob { Positions = positions, Rotations = rotations };
            // Indices 0 and 1 go to the plain job and 2 and 3 to the post-simulation job, both
            // reading the same arrays. Each index's pose must therefore appear in both halves.
            var transforms = new[] { new TransformAccess(), new TransformAccess(), new TransformAccess(), new TransformAccess() };

            for (int i = 0; i < 2; i++)
            {
                set.Execute(i, transforms[i]);
                postSim.Execute(i, transforms[i + 2]);
            }

            for (int i = 0; i < 2; i++)
            {
                Near(positions[i], transforms[i].position);
                Near(positions[i], transforms[i + 2].position);
                Assert.Equal(((Quaternion)rotations[i]).y, transforms[i].rotation.y);
                Assert.Equal(((Quaternion)rotations[i]).y, transforms[i + 2].rotation.y);
            }
        }

        /// <summary>
        /// Copies the items into a new persistent NativeArray that the caller then owns; passing no
        /// items gives an empty array.
        /// </summary>
        internal static NativeArray<T> Array<T>(params T[] items) where T : struct
        {
            var array = new NativeArray<T>(items.Length, Allocator.Persistent);
            for (int i = 0; i < items.Length; i++)
            {
                array[i] = items[i];
            }
            return array;
        }
    }
}
