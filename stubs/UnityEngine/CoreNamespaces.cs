// Stand-in for the Unity engine (UnityEngine.SceneManagement, UnityEngine.Serialization, UnityEngine.Profiling, Unity.Profiling, Unity.Collections).
using System;
using System.Diagnostics;

namespace UnityEngine.SceneManagement
{
    // There is one scene and nothing loads another; the game only names the namespace.
    public static class SceneManager
    {
    }
}

namespace UnityEngine.Serialization
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class FormerlySerializedAsAttribute : Attribute
    {
        internal readonly string OldName;

        public FormerlySerializedAsAttribute(string oldName) { OldName = oldName; }
    }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static long GetMonoUsedSizeLong() { return GC.GetTotalMemory(false); }

        // What the process holds, as the engine's own allocations are the process here.
        public static long GetTotalAllocatedMemoryLong()
        {
            using (var p = Process.GetCurrentProcess()) return p.WorkingSet64;
        }
    }
}

namespace Unity.Profiling
{
    public struct ProfilerCategory
    {
        readonly string _name;

        ProfilerCategory(string name) { _name = name; }

        public static ProfilerCategory Render { get { return new ProfilerCategory("Render"); } }
        public static ProfilerCategory Memory { get { return new ProfilerCategory("Memory"); } }
        public static ProfilerCategory Internal { get { return new ProfilerCategory("Internal"); } }

        public override string ToString() { return _name ?? ""; }
    }

    [Flags]
    public enum ProfilerRecorderOptions
    {
        None = 0,
        WrapAroundWhenCapacityReached = 1 << 3,
        SumAllSamplesInFrame = 1 << 4,
        // Unity's default: those two plus "start immediately" (bit 0).
        Default = WrapAroundWhenCapacityReached | SumAllSamplesInFrame | 1
    }

    // No profiler runs here: a recorder never becomes valid and records nothing.
    public struct ProfilerRecorder : IDisposable
    {
        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1,
            ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
        {
            return new ProfilerRecorder();
        }

        public bool Valid { get { return false; } }
        public int Count { get { return 0; } }
        public long LastValue { get { return 0; } }

        public void Dispose() { }
    }
}

namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid = 0,
        Temp = 2
    }

    public enum NativeArrayOptions
    {
        UninitializedMemory = 0,
        ClearMemory = 1
    }

    // A managed array behind Unity's NativeArray API.
    public struct NativeArray<T> : IDisposable where T : struct
    {
        T[] _items;

        /// <summary>
        /// The allocator is ignored in every constructor, so Allocator.Invalid is accepted here,
        /// while Unity throws an ArgumentException for it.
        /// </summary>
        public NativeArray(T[] array, Allocator allocator)
        {
            if (array == null) throw new ArgumentNullException(nameof(array));
            _items = (T[])array.Clone();
        }

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length));
            // The options argument is ignored: a new managed array is always zero-filled, so
            // UninitializedMemory still gives zeros, where Unity leaves whatever the memory held.
            _items = new T[length];
        }

        public NativeArray(NativeArray<T> array, Allocator allocator)
        {
            _items = array._items == null ? new T[0] : (T[])array._items.Clone();
        }

        public int Length { get { return _items == null ? 0 : _items.Length; } }

        public T this[int index]
        {
            get { return Items[index]; }
            set { Items[index] = value; }
        }

        T[] Items
        {
            get
            {
                if (_items == null) throw new ObjectDisposedException("NativeArray", "The NativeArray has been disposed or was never created.");
                return _items;
            }
        }

        public void Dispose() { _items = null; }
    }
}
