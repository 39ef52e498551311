// Stand-in for the engine's Unity.Burst package, written for this project from its callers;
// it is not the real library. Nothing is compiled by Burst here; the attribute is only a marker.
using System;

namespace Unity.Burst
{
    [AttributeUsage(AttributeTargets.Struct | AttributeTargets.Class)]
    public sealed class BurstCompileAttribute : Attribute
    {
        public bool CompileSynchronously { get; set; }
    }
}

namespace Unity.Burst.CompilerServices
{
    // Callers import this namespace but use nothing from it; the class only makes it exist.
    public static class Hint
    {
    }
}
