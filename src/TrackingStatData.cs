/*
 * Keeps process-wide integer counters for Chrome, Edge and Firefox, each split into all-time,
 * year, month, week and day totals plus a last-sync timestamp, and persists them to a file in the
 * documents folder. LoadTrackingStatData fills the static StatDataEntity properties from the file,
 * or zeroes them when the file is missing. CheckDates then zeroes whichever period totals no
 * longer cover the current date. SaveTrackingStatData writes every value back on a background
 * task. Each file line holds an AES-encrypted property name and an AES-encrypted value separated
 * by a semicolon, and both reading and writing retry on IOException.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Util.CryptoTools;
using Setup;
using Util;

namespace Tracking
{
    /// <summary>
    /// Static state shared by the whole process; every member here is a plain auto-property or a
    /// computed sum, with no locking around reads and writes.
    /// </summary>
    public static class StatDataEntity
    {
        public static int ChromeAllTime { get; set; }
        public static int ChromeYear { get; set; }
        public static int ChromeMonth { get; set; }
        public static int ChromeWeek { get; set; }
        public static int ChromeDay { get; set; }
        /// <summary>
        /// LoadDefaultData leaves the three sync dates untouched, so after a load with no file they
        /// keep whatever value they already had, which is DateTime.MinValue if nothing has set
        /// them.
        /// </summary>
        public static DateTime LastChromeDataSyncDate { get; set; }

        public static int EdgeAllTime { get; set; }
        public static int EdgeYear { get; set; }
        public static int EdgeMonth { get; set; }
        public static int EdgeWeek { get; set; }
        public static int EdgeDay { get; set; }
        public static DateTime LastEdgeDataSyncDate { get; set; }

        public static int FirefoxAllTime { get; set; }
        public static int FirefoxYear { get; set; }
        public static int FirefoxMonth { get; set; }
        public static int FirefoxWeek { get; set; }
        public static int FirefoxDay { get; set; }
        public static DateTime LastFirefoxDataSyncDate { get; set; }

        /// <summary>
        /// Computed on every read by summing the three browsers; for example ChromeDay 2, EdgeDay 5
        /// and FirefoxDay 0 give Day 7.
        /// </summary>
        public static int AllTime => ChromeAllTime + EdgeAllTime + FirefoxAllTime;
        public static int Year => ChromeYear + EdgeYear + FirefoxYear;
        public static int Month => ChromeMonth + EdgeMonth + FirefoxMonth;
        public static int Week => ChromeWeek + EdgeWeek + FirefoxWeek;
        public static int Day => ChromeDay + EdgeDay + FirefoxDay;
    }

    public static class TrackingStatData
    {
        /// <summary>
        /// Separate lock objects: LockSave serializes background saves among themselves and
        /// LockLoad serializes loads, but a save and a load do not exclude each other, so a sharing
        /// conflict between them surfaces as an IOException and goes through the retry loops.
        /// </summary>
        private static readonly object LockSave = new object();
        private static readonly object LockLoad = new object();

        /// <summary>
        /// Resolved under Helper.DocumentsFolder; the content written to it is semicolon-separated
        /// encrypted lines rather than XML markup.
        /// </summary>
        private const string FileName = "trackingStatData.xml";

        /// <summary>
        /// Zeroes all fifteen counters but leaves the three last-sync dates as they are.
        /// </summary>
        private static void LoadDefaultData()
        {
            StatDataEntity.ChromeAllTime = 0;
            StatDataEntity.ChromeYear = 0;
            StatDataEntity.ChromeMonth = 0;
            StatDataEntity.ChromeWeek = 0;
            StatDataEntity.ChromeDay = 0;

            StatDataEntity.EdgeAllTime = 0;
            StatDataEntity.EdgeYear = 0;
            StatDataEntity.EdgeMonth = 0;
            StatDataEntity.EdgeWeek = 0;
            StatDataEntity.EdgeDay = 0;

            StatDataEntity.FirefoxAllTime = 0;
            StatDataEntity.FirefoxYear = 0;
            StatDataEntity.FirefoxMonth = 0;
            StatDataEntity.FirefoxWeek = 0;
            StatDataEntity.FirefoxDay = 0;
        }

        /// <summary>
        /// Zeroes the period totals of each browser whose last sync date lies outside the current
        /// year, month, week or day, checking the three browsers independently. Each cascade is an
        /// else-if chain, so the coarsest mismatch found decides which totals are cleared. It never
        /// touches the all-time totals or the sync dates themselves, so a second call right after
        /// the first changes nothing.
        /// </summary>
        public static void CheckDates()
        {
            // A year change clears year, month and day, but the week is kept when today still
            // falls in the same Monday-to-Sunday week as the sync, because a week can straddle New
            // Year; a sync on a Wednesday in late December and a check on the following Friday
            // keep ChromeWeek.
            if (StatDataEntity.LastChromeDataSyncDate.Year != DateTime.Now.Year)
            {
                StatDataEntity.ChromeYear = 0;
                StatDataEntity.ChromeMonth = 0;
                if (!IsWeekGood(StatDataEntity.LastChromeDataSyncDate)) StatDataEntity.ChromeWeek = 0;
                StatDataEntity.ChromeDay = 0;
            }
            else if (StatDataEntity.LastChromeDataSyncDate.Month != DateTime.Now.Month)
            {
                // Reached only within the same year: the month changed, and as in the year case
                // the week total survives when that week spans the month boundary.
                StatDataEntity.ChromeMonth = 0;
                if (!IsWeekGood(StatDataEntity.LastChromeDataSyncDate)) StatDataEntity.ChromeWeek = 0;
                StatDataEntity.ChromeDay = 0;
            }
            else if (!IsWeekGood(StatDataEntity.LastChromeDataSyncDate))
            {
                // Same year and month but a different Monday-to-Sunday week, which also means a
                // different day, so both week and day are cleared.
                StatDataEntity.ChromeWeek = 0;
                StatDataEntity.ChromeDay = 0;
            }
            else if (StatDataEntity.LastChromeDataSyncDate.Day != DateTime.Now.Day)
            {
                // Only reached when year, month and week all match, so comparing the day-of-month
                // number alone is enough to detect a new calendar day.
                StatDataEntity.ChromeDay = 0;
            }


            // Edge repeats the Chrome cascade exactly, as does Firefox below; a change to one
            // block needs the same change in the other two.
            if (StatDataEntity.LastEdgeDataSyncDate.Year != DateTime.Now.Year)
            {
                StatDataEntity.EdgeYear = 0;
                StatDataEntity.EdgeMonth = 0;
                if (!IsWeekGood(StatDataEntity.LastEdgeDataSyncDate)) StatDataEntity.EdgeWeek = 0;
                StatDataEntity.EdgeDay = 0;
            }
            else if (StatDataEntity.LastEdgeDataSyncDate.Month != DateTime.Now.Month)
            {
                StatDataEntity.EdgeMonth = 0;
                if (!IsWeekGood(StatDataEntity.LastEdgeDataSyncDate)) StatDataEntity.EdgeWeek = 0;
                StatDataEntity.EdgeDay = 0;
            }
            else if (!IsWeekGood(StatDataEntity.LastEdgeDataSyncDate))
            {
                StatDataEntity.EdgeWeek = 0;
                StatDataEntity.EdgeDay = 0;
            }
            else if (StatDataEntity.LastEdgeDataSyncDate.Day != DateTime.Now.Day)
            {
                StatDataEntity.EdgeDay = 0;
            }


            if (StatDataEntity.LastFirefoxDataSyncDate.Year != DateTime.Now.Year)
            {
                StatDataEntity.FirefoxYear = 0;
                StatDataEntity.FirefoxMonth = 0;
                if (!IsWeekGood(StatDataEntity.LastFirefoxDataSyncDate)) StatDataEntity.FirefoxWeek = 0;
                StatDataEntity.FirefoxDay = 0;
            }
            else if (StatDataEntity.LastFirefoxDataSyncDate.Month != DateTime.Now.Month)
            {
                StatDataEntity.FirefoxMonth = 0;
                if (!IsWeekGood(StatDataEntity.LastFirefoxDataSyncDate)) StatDataEntity.FirefoxWeek = 0;
                StatDataEntity.FirefoxDay = 0;
            }
            else if (!IsWeekGood(StatDataEntity.LastFirefoxDataSyncDate))
            {
                StatDataEntity.FirefoxWeek = 0;
                StatDataEntity.FirefoxDay = 0;
            }
            else if (StatDataEntity.LastFirefoxDataSyncDate.Day != DateTime.Now.Day)
            {
                StatDataEntity.FirefoxDay = 0;
            }
        }

        /// <summary>
        /// Returns true when today lies in the same Monday-to-Sunday week as date. number is the
        /// weekday of date with Monday as 1 and Sunday as 7, so date.AddDays(1 - number) is that
        /// week's Monday and date.AddDays(7 - number) its Sunday; both bounds are cut to .Date, so
        /// times of day are ignored. For a Wednesday (number 3), Monday is date minus 2 days and
        /// Sunday is date plus 4 days, and a check on the following Monday returns false.
        /// </summary>
        private static bool IsWeekGood(DateTime date)
        {
            // All seven DayOfWeek values are handled below, so this initial 0 is always
            // overwritten.
            var number = 0;

            switch (date.DayOfWeek)
            {
                case DayOfWeek.Monday:
                    number = 1;
                    break;
                case DayOfWeek.Tuesday:
                    number = 2;
                    break;
                case DayOfWeek.Wednesday:
                    number = 3;
                    break;
                case DayOfWeek.Thursday:
                    number = 4;
                    break;
                case DayOfWeek.Friday:
                    number = 5;
                    break;
                // Sunday is moved to 7 because DayOfWeek gives it 0, which would place it at the
                // start of the week instead of the end.
                case DayOfWeek.Sunday:
                    number = 7;
                    break;
                case DayOfWeek.Saturday:
                    number = 6;
                    break;
            }


            // Compares against local time, matching the DateTime.Now checks in CheckDates.
            return date.AddDays(7 - number).Date >= DateTime.Now.Date && date.AddDays(1 - number).Date <= DateTime.Now.Date;
        }

        /// <summary>
        /// Returns at once; the write happens on a thread-pool task, so the file may not be updated
        /// yet when the caller continues, and the values written are the ones read after the task
        /// takes LockSave, not those at the moment of the call.
        /// </summary>
        public static void SaveTrackingStatData()
        {
            Task.Factory.StartNew(
                () =>
                {
                    var filePath = Path.Combine(Helper.DocumentsFolder, FileName);
                    // Retry budget: each IOException sleeps 200 ms and then decrements cnt, and
                    // the loop gives up once it drops below zero, so there are up to eleven
                    // attempts (failures leave cnt at 9, 8 ... 0, then -1 on the eleventh), about
                    // 2.2 seconds of waiting in all.
                    var cnt = 10;
                    while (true)
                    {
                        try
                        {
                            lock (LockSave)
                            {
                                // Each line is encryptedName;encryptedValue. Name and value are
                                // encrypted separately so the loader can split on ';' before
                                // decrypting, which requires that neither encrypted part contains
                                // a semicolon. Line order does not matter to the loader, which
                                // dispatches on the decrypted name.
                                var sb = new StringBuilder();
                                // nameof keeps the stored key in step with the property name;
                                // renaming a property changes the key, and a file written before
                                // the rename would then no longer load that value.
                                sb.AppendFormat($"{Crypto.EncryptStringAes(nameof(StatDataEntity.ChromeAllTime))};{Crypto.EncryptStringAes(StatDataEntity.ChromeAllTime.ToString())}");
                                sb.AppendLine();
                                sb.AppendFormat($"{Crypto.EncryptStringAes(nameof(StatDataEntity.ChromeYear))};{Crypto.EncryptStringAes(StatDataEntity.ChromeYear.ToString())}");
                                sb.AppendLine();
                                sb.AppendFormat($"{Crypto.EncryptStringAes(nameof(StatDataEntity.ChromeMonth))};{Crypto.EncryptStringAes(StatDataEntity.ChromeMonth.ToString())}");
                                sb.AppendLine();
                                sb.AppendFormat($"{Crypto.EncryptStringAes(nameof(StatDataEntity.ChromeWeek))};{Crypto.EncryptStringAes(StatDataEntity.ChromeWeek.ToString())}");
                                sb.AppendLine();
                                sb.AppendFormat($"{Crypto.EncryptStringAes(nameof(StatDataEntity.ChromeDay))};{Crypto.EncryptStringAes(StatDataEntity.ChromeDay.ToString())}");
                                sb.AppendLine();
                                // DateTime.ToString formats with the current culture and
                                // LoadTrackingStatData parses with DateTime.TryParse under the
                                // current culture, so the round trip depends on compatible culture
                                // settings; seconds are kept but fractions of a second are lost.
                                sb.AppendFormat($"{Crypto.EncryptStringAes(nameof(StatDataEntity.LastChromeDataSyncDate))};{Crypto.EncryptStringAes(StatDataEntity.LastChromeDataSyncDate.ToString())}");
                                sb.AppendLine();


                                sb.AppendFormat($"{Crypto.EncryptStringAes(nameof(StatDataEntity.EdgeAllTime))};{Crypto.EncryptStringAes(StatDataEntity.EdgeAllTime.ToString())}");
                                sb.AppendLine();
                                sb.AppendFormat($"{Crypto.EncryptStringAes(nameof(StatDataEntity.EdgeYear))};{Crypto.EncryptStringAes(StatDataEntity.EdgeYear.ToString())}");
                                sb.AppendLine();
                                sb.AppendFormat($"{Crypto.EncryptStringAes(nameof(StatDataEntity.EdgeMonth))};{Crypto.EncryptStringAes(StatDataEntity.EdgeMonth.ToString())}");
                                sb.AppendLine();
                                sb.AppendFormat($"{Crypto.EncryptStringAes(nameof(StatDataEntity.EdgeWeek))};{Crypto.EncryptStringAes(StatDataEntity.EdgeWeek.ToString())}");
                                sb.AppendLine();
                                sb.AppendFormat($"{Crypto.EncryptStringAes(nameof(StatDataEntity.EdgeDay))};{Crypto.EncryptStringAes(StatDataEntity.EdgeDay.ToString())}");
                                sb.AppendLine();
                                sb.AppendFormat($"{Crypto.EncryptStringAes(nameof(StatDataEntity.LastEdgeDataSyncDate))};{Crypto.EncryptStringAes(StatDataEntity.LastEdgeDataSyncDate.ToString())}");
                                sb.AppendLine();

                                sb.AppendFormat($"{Crypto.EncryptStringAes(nameof(StatDataEntity.FirefoxAllTime))};{Crypto.EncryptStringAes(StatDataEntity.FirefoxAllTime.ToString())}");
                                sb.AppendLine();
                                sb.AppendFormat($"{Crypto.EncryptStringAes(nameof(StatDataEntity.FirefoxYear))};{Crypto.EncryptStringAes(StatDataEntity.FirefoxYear.ToString())}");
                                sb.AppendLine();
                                sb.AppendFormat($"{Crypto.EncryptStringAes(nameof(StatDataEntity.FirefoxMonth))};{Crypto.EncryptStringAes(StatDataEntity.FirefoxMonth.ToString())}");
                                sb.AppendLine();
                                sb.AppendFormat($"{Crypto.EncryptStringAes(nameof(StatDataEntity.FirefoxWeek))};{Crypto.EncryptStringAes(StatDataEntity.FirefoxWeek.ToString())}");
                                sb.AppendLine();
                                sb.AppendFormat($"{Crypto.EncryptStringAes(nameof(StatDataEntity.FirefoxDay))};{Crypto.EncryptStringAes(StatDataEntity.FirefoxDay.ToString())}");
                                sb.AppendLine();
                                sb.AppendFormat($"{Crypto.EncryptStringAes(nameof(StatDataEntity.LastFirefoxDataSyncDate))};{Crypto.EncryptStringAes(StatDataEntity.LastFirefoxDataSyncDate.ToString())}");
                                sb.AppendLine();


                                // Replaces the whole file in one call; the StringBuilder already
                                // holds all eighteen lines before anything is written.
                                File.WriteAllText(filePath, sb.ToString());
                            }
                            // Success leaves the retry loop; only IOException is caught, so any
                            // other exception ends the task with no retry and no log entry from
                            // this code.
                            break;
                        }
                        catch (IOException e)
                        {
                            Thread.Sleep(200);
                            if (--cnt < 0)
                            {
                                Logger.Write(nameof(Tracking) + ".Local.Save(): ", e.ToString());
                                break;
                            }
                        }
                    }
                });
        }

        /// <summary>
        /// Runs synchronously on the caller's thread, unlike SaveTrackingStatData.
        /// </summary>
        public static void LoadTrackingStatData()
        {
            var filePath = Path.Combine(Helper.DocumentsFolder, FileName);


            // A missing file zeroes the counters and leaves the sync dates as they are; if a sync
            // date was never set it is DateTime.MinValue, whose year differs from now, so a
            // following CheckDates clears that browser's period totals.
            if (!File.Exists(filePath))
            {
                LoadDefaultData();
                return;
            }

            // Up to four attempts: failures leave counter at 2, 1 and 0 and retry, and the fourth
            // failure drops it to -1, which falls through to zeroing the counters and logging.
            var counter = 3;
            while (true)
            {
                try
                {
                    lock (LockLoad)
                    {
                        // Each attempt reopens the file and starts from the first line, so values
                        // applied by a failed attempt are simply overwritten on the next one.
                        using (var file = File.OpenText(filePath))
                        {
                            string line;
                            while ((line = file.ReadLine()) != null)
                            {
                                var kvp = line.Split(';');
                                // A line without a semicolon, such as a blank line, stops reading
                                // entirely; lines after it are ignored, not skipped.
                                if (kvp.Length < 2)
                                    break;

                                // Only IOException is caught around this loop, so any other
                                // exception thrown while reading or decrypting reaches the caller
                                // of LoadTrackingStatData.
                                var key = Crypto.DecryptStringAes(kvp[0]);
                                var value = Crypto.DecryptStringAes(kvp[1]);

                                // Keys with no matching case are ignored, and properties whose key
                                // is absent from the file keep their previous in-memory values.
                                switch (key)
                                {
                                    case nameof(StatDataEntity.ChromeAllTime):
                                        // An unparseable count becomes 0 instead of failing the
                                        // load.
                                        StatDataEntity.ChromeAllTime = int.TryParse(value, out var chromeAllTime) ? chromeAllTime : 0;
                                        break;
                                    case nameof(StatDataEntity.ChromeYear):
                                        StatDataEntity.ChromeYear = int.TryParse(value, out var chromeYear) ? chromeYear : 0;
                                        break;
                                    case nameof(StatDataEntity.ChromeMonth):
                                        StatDataEntity.ChromeMonth = int.TryParse(value, out var chromeMonth) ? chromeMonth : 0;
                                        break;
                                    case nameof(StatDataEntity.ChromeWeek):
                                        StatDataEntity.ChromeWeek = int.TryParse(value, out var chromeWeek) ? chromeWeek : 0;
                                        break;
                                    case nameof(StatDataEntity.ChromeDay):
                                        StatDataEntity.ChromeDay = int.TryParse(value, out var chromeDay) ? chromeDay : 0;
                                        break;
                                    case nameof(StatDataEntity.LastChromeDataSyncDate):
                                        // An unparseable date becomes DateTime.Now, so CheckDates
                                        // treats that browser's totals as current and clears
                                        // nothing for it.
                                        StatDataEntity.LastChromeDataSyncDate = DateTime.TryParse(value, out var lastChromeDataSyncDate) ? lastChromeDataSyncDate : DateTime.Now;
                                        break;

                                    case nameof(StatDataEntity.EdgeAllTime):
                                        StatDataEntity.EdgeAllTime = int.TryParse(value, out var edgeAllTime) ? edgeAllTime : 0;
                                        break;
                                    case nameof(StatDataEntity.EdgeYear):
                                        StatDataEntity.EdgeYear = int.TryParse(value, out var edgeYear) ? edgeYear : 0;
                                        break;
                                    case nameof(StatDataEntity.EdgeMonth):
                                        StatDataEntity.EdgeMonth = int.TryParse(value, out var edgeMonth) ? edgeMonth : 0;
                                        break;
                                    case nameof(StatDataEntity.EdgeWeek):
                                        StatDataEntity.EdgeWeek = int.TryParse(value, out var edgeWeek) ? edgeWeek : 0;
                                        break;
                                    case nameof(StatDataEntity.EdgeDay):
                                        StatDataEntity.EdgeDay = int.TryParse(value, out var edgeDay) ? edgeDay : 0;
                                        break;
                                    case nameof(StatDataEntity.LastEdgeDataSyncDate):
                                        StatDataEntity.LastEdgeDataSyncDate = DateTime.TryParse(value, out var lastEdgeDataSyncDate) ? lastEdgeDataSyncDate : DateTime.Now;
                                        break;

                                    case nameof(StatDataEntity.FirefoxAllTime):
                                        StatDataEntity.FirefoxAllTime = int.TryParse(value, out var firefoxAllTime) ? firefoxAllTime : 0;
                                        break;
                                    case nameof(StatDataEntity.FirefoxYear):
                                        StatDataEntity.FirefoxYear = int.TryParse(value, out var firefoxYear) ? firefoxYear : 0;
                                        break;
                                    case nameof(StatDataEntity.FirefoxMonth):
                                        StatDataEntity.FirefoxMonth = int.TryParse(value, out var firefoxMonth) ? firefoxMonth : 0;
                                        break;
                                    case nameof(StatDataEntity.FirefoxWeek):
                                        StatDataEntity.FirefoxWeek = int.TryParse(value, out var firefoxWeek) ? firefoxWeek : 0;
                                        break;
                                    case nameof(StatDataEntity.FirefoxDay):
                                        StatDataEntity.FirefoxDay = int.TryParse(value, out var firefoxDay) ? firefoxDay : 0;
                                        break;
                                    case nameof(StatDataEntity.LastFirefoxDataSyncDate):
                                        StatDataEntity.LastFirefoxDataSyncDate = DateTime.TryParse(value, out var lastFirefoxDataSyncDate) ? lastFirefoxDataSyncDate : DateTime.Now;
                                        break;
                                }
                            }
                        }

                        // Leaves the retry loop once the file has been read to its end or to the
                        // first line without a semicolon.
                        break;
                    }
                }
                catch (IOException e)
                {
                    Thread.Sleep(200);
                    // On the final failure the counters are zeroed, discarding any values a
                    // partial read applied, while sync dates keep whatever that partial read set.
                    if (--counter >= 0) continue;
                    LoadDefaultData();
                    Logger.Write(nameof(Tracking) + ".Local.Load(): ", e.ToString());
                    break;
                }
            }
        }
    }
}
