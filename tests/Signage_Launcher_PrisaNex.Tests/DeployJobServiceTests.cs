/*
 * Runs DeployJobService against FakeCms. Each test gets its own temporary root holding an
 * appsettings.json with base URL, device and token. Serve installs a handler that lists job 5
 * once, returns the Job detail, answers progress notifications and serves two media files, then
 * constructs the service. Tests make no further call to start it and only wait on notifications
 * FakeCms recorded. They then inspect what the service wrote under the root and in the reloaded
 * settings.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Signage_Launcher_PrisaNex.Tests
{
    public sealed class DeployJobServiceTests : IDisposable
    {
        private readonly FakeCms _cms = new FakeCms();
        /// <summary>
        /// A GUID in the folder name keeps each test's files apart from other runs.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "prisanex-" + Guid.NewGuid().ToString("N"));
        private readonly string _config;
        /// <summary>
        /// Seven bytes, matching file_size 7 for a.png in Job, so a correct download equals this
        /// array byte for byte.
        /// </summary>
        private readonly byte[] _png = { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
        private readonly byte[] _zip;
        private DeployJobService? _service;

        // 1 日中・毎日の枠にプレイリスト 7 を割り当てたジョブ
        private const string Job = @"{""status"":""ok"",
 ""media_files"":[{""media_id"":1,""file_name"":""a.png"",""file_type"":""image"",""download_url"":""/media/a.png"",""file_size"":7},
                 {""media_id"":2,""file_name"":""site.zip"",""file_type"":""html"",""download_url"":""/media/site.zip""}],
 ""schedule"":{""plan_version"":""3"",""items"":[{""playlist_id"":7,""start_time"":""00:00:00"",""end_time"":""23:59:59""}]},
 ""playlist_items_by_playlist"":{""7"":[{""type"":""image"",""file"":""a.png"",""duration_sec"":8}]},
 ""pages_by_playlist"":{""7"":[{""page_id"":""p1"",""page_duration_sec"":30,""frames"":[
   {""frame_id"":""f1"",""x"":10,""y"":20,""w"":300,""h"":200,""type"":""html"",""file"":""site.zip"",""z"":2}]}]}}";

        public DeployJobServiceTests()
        {
            Directory.CreateDirectory(_root);
            _config = Path.Combine(_root, "appsettings.json");
            // The assertions expect media, content, schedule.json and plan_cache.json beside this
            // config file, under _root.
            new AppSettings { ApiBaseUrl = _cms.BaseUrl, DeviceId = "dev-1", AuthToken = "tok-1" }.Save(_config);
            using (var ms = new MemoryStream())
            {
                // leaveOpen keeps ms usable after the archive is disposed. The archive only
                // finishes writing on dispose, which is why ToArray comes after the inner using
                // blocks.
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                using (var w = new StreamWriter(zip.CreateEntry("index.html").Open())) w.Write("<html></html>");
                _zip = ms.ToArray();
            }
        }

        private void Serve(bool superseded = false, bool mediaMissing = false)
        {
            // The counter is local to each Serve call and incremented with Interlocked because the
            // handler may run on other threads. The first list returns job 5 and every later list
            // is empty, so the job is offered only once.
            int listed = 0;
            _cms.Handler = (path, body) =>
            {
                if (path.Contains("deploy_jobs_list.php"))
                    return FakeCms.Json(Interlocked.Increment(ref listed) == 1 ? @"{""status"":""ok"",""jobs"":[{""job_id"":5}]}" : @"{""status"":""ok"",""jobs"":[]}");
                if (path.Contains("deploy_job_detail.php")) return FakeCms.Json(Job);
                if (path.Contains("deploy_progress_notify.php"))
                    return FakeCms.Json(superseded ? @"{""status"":""ok"",""superseded"":true}" : @"{""status"":""ok""}");
                // Paths ending in .zip get the archive and any other media path gets _png; with
                // mediaMissing, every media request gets a 404.
                if (path.StartsWith("/media/"))
                    return mediaMissing ? FakeCms.Json("{}", 404) : (200, path.EndsWith(".zip") ? _zip : _png);
                return null;
            };
            // The handler is installed before the service exists, so the service's first request
            // already sees it.
            _service = new DeployJobService(AppSettings.Load(_config), _config);
        }

        [Fact]
        public void JobIsDownloadedExtractedAndApplied()
        {
            Serve();
            // The predicate skips earlier notifications, such as downloading, and waits for the
            // completed one.
            var done = _cms.WaitFor("deploy_progress_notify.php", e => e.GetProperty("status").GetString() == "completed");
            Assert.Equal(5, done.GetProperty("job_id").GetInt32());
            Assert.Equal(_png, File.ReadAllBytes(Path.Combine(_root, "media", "a.png")));
            // site.zip is expected to be unpacked into content/html/site, a folder named after the
            // archive without its extension.
            Assert.True(File.Exists(Path.Combine(_root, "content", "html", "site", "index.html")));
            Assert.Contains("plan_version", File.ReadAllText(Path.Combine(_root, "schedule.json")));
            Assert.Contains("pages_by_playlist", File.ReadAllText(Path.Combine(_root, "plan_cache.json")));
            var settings = AppSettings.Load(_config);
            Assert.Equal("a.png", Assert.Single(settings.Playlist).File);
            Assert.Equal(8, settings.Playlist[0].DurationSec);
            var frame = Assert.Single(Assert.Single(settings.Pages).Frames);
            // The single frame in Job, at x 10, y 20, w 300, h 200 and z 2, must reach the
            // settings unchanged.
            Assert.Equal(("site.zip", 10, 20, 300, 200, 2), (frame.File, frame.X, frame.Y, frame.W, frame.H, frame.Z));
        }

        [Fact]
        public void SupersededJobLeavesSettingsAlone()
        {
            // The notify reply says superseded, and the test then expects job detail never to be
            // requested. The one-second sleep gives any wrongly continued work time to show up.
            Serve(superseded: true);
            _cms.WaitFor("deploy_progress_notify.php");
            Thread.Sleep(1000);
            Assert.Equal(0, _cms.Count("deploy_job_detail.php"));
            Assert.Empty(AppSettings.Load(_config).Playlist);
            Assert.False(File.Exists(Path.Combine(_root, "schedule.json")));
        }

        [Fact]
        public void FailedDownloadSchedulesRetryAndReportsError()
        {
            Serve(mediaMissing: true);
            var error = _cms.WaitFor("deploy_progress_notify.php", e => e.GetProperty("status").GetString() == "error", 90);
            Assert.Contains("a.png", error.GetProperty("message").GetString());
            Assert.Contains("分後に再試行", error.GetProperty("message").GetString());
            // launcher.log is a relative path, read from the current working directory; job 5 must
            // be logged as retried after 1 minute.
            Assert.Contains("ジョブ 5 を 1 分後に再試行", File.ReadAllText("launcher.log"));
            Assert.Empty(AppSettings.Load(_config).Playlist);
        }

        [Fact]
        public void PlanCacheThatCannotBeSavedIsReportedAsError()
        {
            // A directory named plan_cache.json makes writing the cache file fail. The test waits
            // for the first status other than downloading and requires it to be error, not
            // completed.
            Directory.CreateDirectory(Path.Combine(_root, "plan_cache.json"));
            Serve();
            var error = _cms.WaitFor("deploy_progress_notify.php", e => e.GetProperty("status").GetString() != "downloading", 90);
            Assert.Equal("error", error.GetProperty("status").GetString());
        }

        [Fact]
        public void StoppedServiceNoLongerAppliesThePlanCache()
        {
            // The plan cache exists before the service is created, and the service is stopped at
            // once. After 17 seconds the playlist must still be empty, so nothing may be applied
            // after Stop.
            File.WriteAllText(Path.Combine(_root, "plan_cache.json"), Job);
            new DeployJobService(AppSettings.Load(_config), _config).Stop();
            Thread.Sleep(17000);
            Assert.Empty(AppSettings.Load(_config).Playlist);
        }

        /// <summary>
        /// Stops the service only if Serve created one. Deleting the root ignores errors, such as
        /// files still in use.
        /// </summary>
        public void Dispose()
        {
            _service?.Stop();
            _cms.Dispose();
            try { Directory.Delete(_root, true); } catch { }
        }
    }
}
