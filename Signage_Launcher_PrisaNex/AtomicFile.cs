/*
 * Writes text files so that the target holds either its old or its new full content. The content
 * goes to a uniquely named temp file that is flushed to disk and then swapped into place.
 * MoveWithRetry does the swap: File.Replace when the target exists, keeping the old file as a
 * backup, otherwise File.Move, retrying on sharing and access errors. A finally block removes the
 * temp file if the swap did not consume it.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace Signage_Launcher_PrisaNex
{
    internal static class AtomicFile
    {
        /// <summary>
        /// 一時ファイルに書いてから置き換える。BOM を付けない UTF-8 で書く。
        /// </summary>
        public static void WriteAllText(string path, string content)
        {
            // GetFullPath resolves a relative path first, so a bare file name still yields a
            // folder.
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            // The process id plus a GUID keeps concurrent writers, in this process or another,
            // from sharing a temp name. CreateNew throws rather than overwrite an existing file.
            var tmp = $"{path}.{Environment.ProcessId}.{Guid.NewGuid():N}.tmp";
            try
            {
                using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    var bytes = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(content);
                    fs.Write(bytes, 0, bytes.Length);
                    // flushToDisk writes the bytes through the OS cache to disk before the file is
                    // swapped in.
                    fs.Flush(flushToDisk: true);
                }
                MoveWithRetry(tmp, path, backupPath: path + ".bak");
            }
            finally
            {
                try
                {
                    // After a successful swap the temp file no longer exists, so this removes only
                    // leftovers from a failed write or move.
                    if (File.Exists(tmp)) File.Delete(tmp);
                }
                catch
                {
                    // best effort
                }
            }
        }

        /// <summary>置き換え時の共有違反などをリトライする。</summary>
        public static void MoveWithRetry(string source, string dest, string? backupPath = null)
        {
            Exception? last = null;
            // Up to 10 attempts, sleeping 100, 200 and so on up to 1000 ms after each failure,
            // about 5.5 s in all. After the last failure, the most recent exception is rethrown.
            for (var i = 0; i < 10; i++)
            {
                try
                {
                    if (File.Exists(dest))
                    {
                        // Replace keeps the previous content of dest at backupPath when one is
                        // given, and that copy is what AppSettings.Load falls back to.
                        File.Replace(source, dest, backupPath, ignoreMetadataErrors: true);
                    }
                    else
                    {
                        // The target does not exist yet, so no backup is made.
                        File.Move(source, dest);
                    }
                    return;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    last = ex;
                    Thread.Sleep(100 * (i + 1));
                }
            }
            throw last ?? new IOException("置き換えに失敗: " + dest);
        }
    }
}
