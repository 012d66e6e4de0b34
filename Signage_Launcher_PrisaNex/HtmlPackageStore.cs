/*
 * Unpacks a zip package into a folder under content/html named after the zip without its
 * extension, and deletes folders no longer wanted. EnsureExtracted extracts into a sibling temp
 * folder with a random suffix, checks entry count, total uncompressed size, blocked extensions and
 * that each path stays inside the temp folder, requires index.html or manifest.json, writes a
 * marker file, then moves the temp folder onto the target name. Later calls test only for that
 * marker, so a target without it is extracted again. Cleanup removes folders missing from the keep
 * list once they are more than a day old.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Signage_Launcher_PrisaNex
{
    /// <summary>
    /// HTML パッケージ（zip）を
    /// content/html/{拡張子なしファイル名}/ へ展開するストア。
    ///
    /// - 展開先が一時フォルダの外に出るエントリは拒否（Zip Slip 対策）
    /// - 実行ファイル・スクリプト等の拡張子は拒否
    /// - 展開完了の目印として .prisanex_extracted を置く
    /// </summary>
    public static class HtmlPackageStore
    {
        /// <summary>
        /// Cap of 419,430,400 bytes on the summed uncompressed lengths declared by the entries.
        /// </summary>
        private const long MaxTotalBytes = 400L * 1024 * 1024;
        /// <summary>
        /// Counted over all entries, directory entries included.
        /// </summary>
        private const int MaxEntries = 5000;

        // 拡張子: 実行ファイル/スクリプト
        private static readonly HashSet<string> BlockedExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".exe", ".dll", ".bat", ".cmd", ".ps1", ".vbs", ".js.lnk", ".lnk",
            ".msi", ".scr", ".com", ".hta", ".jar", ".sys"
        };

        /// <summary>
        /// Every package folder and temp folder lives directly under this root.
        /// </summary>
        public static string ContentRoot(string installRoot)
            => Path.Combine(installRoot, "content", "html");

        /// <summary>展開済みフォルダのパス（拡張子なしのファイル名）</summary>
        public static string FolderFor(string installRoot, string zipFileName)
            => Path.Combine(ContentRoot(installRoot),
                Path.GetFileNameWithoutExtension(Path.GetFileName(zipFileName)));

        /// <summary>
        /// zip を展開して展開先パスを返す。既に .prisanex_extracted があれば何もしない。
        /// 途中で失敗したら .prisanex_extracted を残さない（Player に中途半端なデータを見せない）。
        /// </summary>
        public static string EnsureExtracted(string installRoot, string zipPath)
        {
            string target = FolderFor(installRoot, zipPath);
            // The marker's presence is the only check; the zip is not opened in this case.
            if (File.Exists(Path.Combine(target, ".prisanex_extracted")))
            {
                return target;
            }

            Directory.CreateDirectory(ContentRoot(installRoot));
            // An 8-character suffix from a new GUID keeps temp folders from separate calls apart,
            // e.g. target plus .tmp-1a2b3c4d.
            string temp = target + ".tmp-" + Guid.NewGuid().ToString("N")[..8];

            try
            {
                using (var zip = ZipFile.OpenRead(zipPath))
                {
                    if (zip.Entries.Count > MaxEntries)
                    {
                        throw new InvalidDataException($"ファイル数が多すぎます（{zip.Entries.Count}）");
                    }

                    long total = 0;
                    // The trailing separator makes the prefix test reject sibling folders whose
                    // names merely start with the temp name.
                    string tempFull = Path.GetFullPath(temp) + Path.DirectorySeparatorChar;

                    foreach (var entry in zip.Entries)
                    {
                        // An empty Name marks a directory entry, which is skipped and not counted
                        // toward the size cap.
                        if (string.IsNullOrEmpty(entry.Name))
                        {
                            continue; // ディレクトリエントリ
                        }

                        // The total is checked before extracting each file, so extraction stops at
                        // the first file that would pass the cap.
                        total += entry.Length;
                        if (total > MaxTotalBytes)
                        {
                            throw new InvalidDataException("展開後のサイズが大きすぎます");
                        }

                        // Only the last extension is tested, e.g. page.exe is rejected while
                        // page.exe.txt passes.
                        if (BlockedExtensions.Contains(Path.GetExtension(entry.Name)))
                        {
                            throw new InvalidDataException("許可されていないファイル: " + entry.FullName);
                        }

                        // Zip Slip 対策: 展開先が一時フォルダの内側に収まることを確認
                        string dest = Path.GetFullPath(Path.Combine(temp, entry.FullName.Replace('\\', '/')));
                        // e.g. an entry named ../x.html resolves beside the temp folder, fails the
                        // prefix test and aborts the whole package.
                        if (!dest.StartsWith(tempFull, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidDataException("不正なパス: " + entry.FullName);
                        }

                        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                        // overwrite true means a later entry with the same path replaces an
                        // earlier one.
                        entry.ExtractToFile(dest, overwrite: true);
                    }
                }

                // index.html か manifest.json のどちらかが必要
                bool hasIndex = File.Exists(Path.Combine(temp, "index.html"));
                // Only the package root is checked; an index.html inside a subfolder does not
                // count.
                bool hasManifest = File.Exists(Path.Combine(temp, "manifest.json"));
                if (!hasIndex && !hasManifest)
                {
                    throw new InvalidDataException("index.html / manifest.json がありません");
                }

                // .prisanex_extracted は移動前に置く
                File.WriteAllText(Path.Combine(temp, ".prisanex_extracted"),
                    DateTime.UtcNow.ToString("o"));

                // 旧フォルダがあれば差し替える
                if (Directory.Exists(target))
                {
                    Directory.Delete(target, recursive: true);
                }

                // The marker is already inside, so the folder appears under the target name
                // already marked complete.
                Directory.Move(temp, target);
                return target;
            }
            catch
            {
                // The temp folder is removed on any failure and the exception is rethrown; a
                // failure before the delete above leaves an existing target untouched.
                try
                {
                    if (Directory.Exists(temp))
                    {
                        Directory.Delete(temp, recursive: true);
                    }
                }
                catch
                {
                    // 掃除失敗は致命的ではない
                }

                throw;
            }
        }

        /// <summary>
        /// 使われていないパッケージ（保持対象に載っていないフォルダ）を消す。
        /// 更新から 1 日以内のフォルダは残す。
        /// </summary>
        public static void Cleanup(string installRoot, IEnumerable<string> keepZipFileNames)
        {
            try
            {
                string root = ContentRoot(installRoot);
                if (!Directory.Exists(root))
                {
                    return;
                }

                // Keep names are reduced the same way as FolderFor and compared
                // case-insensitively.
                var keep = new HashSet<string>(
                    keepZipFileNames.Select(n => Path.GetFileNameWithoutExtension(Path.GetFileName(n))),
                    StringComparer.OrdinalIgnoreCase);

                // Leftover .tmp- folders never match a keep name, so they too are deleted once
                // older than a day.
                foreach (var dir in Directory.GetDirectories(root))
                {
                    string name = Path.GetFileName(dir);
                    if (keep.Contains(name))
                    {
                        continue;
                    }

                    // Uses the folder's last write time, so a folder changed within the last 24
                    // hours survives this pass.
                    if (Directory.GetLastWriteTimeUtc(dir) > DateTime.UtcNow.AddDays(-1))
                    {
                        continue; // 作りかけを消さない
                    }

                    try
                    {
                        Directory.Delete(dir, recursive: true);
                    }
                    catch
                    {
                        // 次回の掃除で再試行する
                    }
                }
            }
            catch
            {
                // 掃除は失敗しても動作に影響しない
            }
        }
    }
}
