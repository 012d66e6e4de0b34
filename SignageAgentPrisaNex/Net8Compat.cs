using System;

namespace SignageAgentPrisaNex
{
    // net48 に無い .NET 8 の API を C# 14 の拡張メンバーで補う
    internal static class Net8Compat
    {
        extension(Math)
        {
            // Lets Math.Clamp be called with floats on net48. Both bounds are inclusive.
            public static float Clamp(float value, float min, float max) =>
                value < min ? min : value > max ? max : value;
        }
    }
}
