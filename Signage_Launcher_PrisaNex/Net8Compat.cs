/*
 * Supplies .NET 8 members that .NET Framework lacks. Static Environment and File members are added
 * through C# 14 extension blocks, and TakeLast and a whole-buffer Stream.Write are added as
 * ordinary extension methods. Callers use the same calls on both targets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Signage_Launcher_PrisaNex
{
    // net48 に無い .NET 8 の API を C# 14 の拡張メンバーで補う
    internal static class Net8Compat
    {
        extension(Environment)
        {
            // Mono ではメインモジュールが mono-sgen になるため、入口アセンブリの場所を使う
            public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;

            public static int ProcessId => System.Diagnostics.Process.GetCurrentProcess().Id;
        }

        extension(File)
        {
            public static void Move(string source, string dest, bool overwrite)
            {
                // Overwrite is emulated by deleting the destination first and then moving the
                // source.
                if (overwrite && File.Exists(dest)) File.Delete(dest);
                File.Move(source, dest);
            }
        }

        public static IEnumerable<T> TakeLast<T>(this IEnumerable<T> source, int count)
        {
            // The whole sequence is materialised first. A count larger than the list yields every
            // element, and a count of zero or less yields none.
            var list = source.ToList();
            return list.Skip(Math.Max(0, list.Count - count));
        }

        public static void Write(this Stream stream, byte[] buffer) => stream.Write(buffer, 0, buffer.Length);
    }
}
