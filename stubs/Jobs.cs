// Stand-in for the engine: the job, collection and Burst types that the character controller uses.
// There is no scheduler; a caller runs a job by calling Execute for each index, or Run for an IJob.
using System;
using UnityEngine;

namespace Unity.Jobs
{
    public interface IJob
    {
        void Execute();
    }

    public interface IJobParallelFor
    {
        void Execute(int index);
    }

    public static class IJobExtensions
    {
        /// <summary>
        /// Runs a copy of the job, as the engine does: fields set on the struct itself are lost.
        /// </summary>
        public static void Run<T>(this T jobData) where T : struct, IJob
        {
            jobData.Execute();
        }
    }

    /// <summary>
    /// The work a handle stands for has already run when the handle is made.
    /// </summary>
    public struct JobHandle
    {
        public void Complete() { }
    }
}

namespace UnityEngine.Jobs
{
    public interface IJobParallelForTransform
    {
        void Execute(int index, TransformAccess transform);
    }

    public class TransformAccess
    {
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; }
    }
}

namespace Unity.Collections
{
    public enum Allocator
    {
        Persistent
    }

    public sealed class ReadOnlyAttribute : Attribute { }

    public sealed class WriteOnlyAttribute : Attribute { }

    /// <summary>
    /// Copies share one managed array, as copies of the engine's array share its memory.
    /// </summary>
    public struct NativeArray<T> where T : struct
    {
        private readonly T[] items;

        public NativeArray(int length, Allocator allocator)
        {
            items = new T[length];
        }

        public T this[int index]
        {
            get => items[index];
            set => items[index] = value;
        }

        public int Length => items.Length;

        public bool IsCreated => items != null;
    }
}

namespace Unity.Burst
{
    public enum FloatMode
    {
        Fast
    }

    public enum FloatPrecision
    {
        Standard,
        Low
    }

    public enum OptimizeFor
    {
        Performance
    }

    public sealed class BurstCompileAttribute : Attribute
    {
        public BurstCompileAttribute() { }

        public BurstCompileAttribute(FloatPrecision floatPrecision, FloatMode floatMode)
        {
            FloatPrecision = floatPrecision;
            FloatMode = floatMode;
        }

        public FloatMode FloatMode { get; set; }
        public FloatPrecision FloatPrecision { get; set; }
        public OptimizeFor OptimizeFor { get; set; }
        public bool CompileSynchronously { get; set; }
    }
}
