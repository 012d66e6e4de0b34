/*
 * Loads schedule.json from the install root and picks the schedule item that applies right now,
 * and separately lists the playable media files in the media folder. TryLoad must run first; until
 * it succeeds GetCurrentItem returns null. Matching uses the local clock: a weekday bit, then
 * either an exact target date or the schedule-wide date range, then a start-inclusive,
 * end-exclusive time window. GetMediaPathsForCurrent does not look at the schedule and returns
 * every media file in the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Data;

namespace Signage_Player_WPF
{
    public class ScheduleLoader
    {
        private readonly string _scheduleFile = Path.Combine(App.InstallRoot, "schedule.json");

        private readonly string _mediaFolder = Path.Combine(App.InstallRoot, "media");

        private ScheduleData? _schedule;

        private bool _lastLoadOk;
        public bool LastLoadOk => _lastLoadOk;

        /// <summary>
        /// A missing file counts as success and clears the schedule; a failed or empty read returns
        /// false but keeps any schedule loaded earlier.
        /// </summary>
        public bool TryLoad()
        {
            _lastLoadOk = false;

            if (!File.Exists(_scheduleFile))
            {
                _schedule = null;
                _lastLoadOk = true;
                return true;
            }

            try
            {
                var json = File.ReadAllText(_scheduleFile);
                var sched = JsonSerializer.Deserialize<ScheduleData>(json);
                if (sched == null || sched.items == null)
                {
                    PlayerLog.Warn("SCHEDULE_LOAD", "schedule.json deserialize returned null");
                    return false;
                }

                _schedule = sched;
                _lastLoadOk = true;
                return true;
            }
            catch (Exception ex)
            {
                PlayerLog.Error("SCHEDULE_LOAD", ex);
                _lastLoadOk = false;
                return false;
            }
        }

        /// <summary>
        /// Returns the first item in list order that matches, or null when none does.
        /// </summary>
        public ScheduleItem GetCurrentItem()
        {
            if (_schedule?.items == null) return null;

            var now = DateTime.Now;
            var today = now.ToString("yyyy-MM-dd");
            var nowT = new TimeSpan(now.Hour, now.Minute, now.Second);

            // 曜ビット（月..日）: 0..6 => 1..64
            // DateTime.DayOfWeek: Sunday=0..Saturday=6
            int dowIndex = ((int)now.DayOfWeek == 0) ? 6 : (int)now.DayOfWeek - 1; // Monday=0..Sunday=6
            // Wednesday gives DayOfWeek 3, index 2 and bit 4; Sunday gives index 6 and bit 64.
            int dowBit = 1 << dowIndex;

            foreach (var it in _schedule.items)
            {
                if ((it.weekdays_mask & dowBit) == 0) continue;

                // 日付判定（優先 target_date > 期間 start/end）
                if (!string.IsNullOrWhiteSpace(it.target_date))
                {
                    // target_date must equal today's "yyyy-MM-dd" string exactly; when it is set,
                    // the schedule-wide date range is ignored.
                    if (!string.Equals(today, it.target_date, StringComparison.Ordinal)) continue;
                }
                else
                {
                    // Ordinal comparison orders zero-padded yyyy-MM-dd strings by date, and both
                    // bounds are inclusive; an empty bound leaves that side open.
                    if ((!string.IsNullOrEmpty(_schedule.start_date) && string.CompareOrdinal(today, _schedule.start_date) < 0) ||
                        (!string.IsNullOrEmpty(_schedule.end_date) && string.CompareOrdinal(today, _schedule.end_date) > 0)) continue;
                }

                // 時間判定（start <= now < end）
                if (TimeSpan.TryParse(it.start_time, out var s1)
                    && TimeSpan.TryParse(it.end_time, out var s2))
                {
                    // Items with unparseable times are skipped, and because the end is exclusive a
                    // window such as 22:00 to 02:00 never matches.
                    if (nowT >= s1 && nowT < s2)
                        return it;
                }
            }

            return null;
        }

        public List<string> GetMediaPathsForCurrent()
        {
            // A missing folder or a listing error gives an empty list rather than an exception.
            if (!Directory.Exists(_mediaFolder)) return new List<string>();
            try
            {
                // Only the top folder is scanned, in the order the file system returns names.
                return Directory.GetFiles(_mediaFolder, "*.*", SearchOption.TopDirectoryOnly)
                    .Where(p => IsMedia(p))
                    .ToList();
            }
            catch (Exception ex)
            {
                PlayerLog.Error("MEDIA_LIST", ex);
                return new List<string>();
            }
        }

        static bool IsMedia(string path)
        {
            var ext = Path.GetExtension(path).ToLowerInvariant();
            // The extension is lowercased first, so "A.JPG" also matches.
            return ext is ".jpg" or ".png" or ".gif" or ".mp4" or ".avi" or ".wmv" or ".jpeg" or ".webm";
        }

        public class ScheduleData
        {
            public int schedule_id { get; set; }
            public string name { get; set; } = "";
            public string start_date { get; set; } = "";
            public string end_date { get; set; } = "";
            public List<ScheduleItem> items { get; set; } = new();
        }

        public class ScheduleItem
        {
            public int id { get; set; }
            public int playlist_id { get; set; }

            public string target_date { get; set; } = "";

            public string start_time { get; set; } = "";
            public string end_time { get; set; } = "";

            /// <summary>
            /// 127 sets all seven bits, Monday=1 through Sunday=64.
            /// </summary>
            public int weekdays_mask { get; set; } = 127; // 既定：全曜日

            public object timeslots_json { get; set; }
        }
    }
}
