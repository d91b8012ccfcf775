/*
 * Keeps one user's readings in memory in a static singleton and saves them as a JSON file, so
 * static members that reach s_instance need Init to have run first. Queries go through
 * GetReadingsInDateSpan or GetReadingsByCycleDate, which filter by calendar day, sort by cycle
 * date then reading date, and usually return deep copies. Edits made on the device are attached to
 * a cached reading as a pending copy with a pending time, and are then counted and picked out
 * oldest first. Server lists arrive through MergeRemoteReadingList, which drops server-side
 * deletions, replaces or adds each reading through SaveReading, and then writes the file once.
 * Changes are announced through four static events, and each event is skipped for a null reading.
 */
using System;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using DradaVia.OvaGraphApi.Models;
using System.IO;
using DradaVia.Utils;
using Xamarin.Essentials;
using DradaVia.OvaGraphMobile;

namespace DradaVia.OvaGraph
{
    /// <summary>
    /// Instance state is reached only through s_instance, and most methods that change or read it
    /// take lock(s_instance) around the work.
    /// </summary>
    public class ReadingsCacheJSON
    {
        /// <summary>
        /// Init replaces this object as a whole and it stays null until then, so members that
        /// dereference it before Init throw NullReferenceException.
        /// </summary>
        static ReadingsCacheJSON s_instance;
        /// <summary>
        /// ItemUpdated is raised by SaveReading when a reading is new or differs from the cached
        /// one. ItemRemoved and ItemDeleted come from RemoveReading, chosen by isLocalEdit.
        /// ItemEdited comes from SubmitReadingEdit.
        /// </summary>
        public static event CacheItemUpdatedDelegate ItemUpdated;
        public static event CacheItemUpdatedDelegate ItemRemoved;
        public static event CacheItemUpdatedDelegate ItemEdited;
        public static event CacheItemUpdatedDelegate ItemDeleted;

        /// <summary>
        /// Each Do helper raises its event only when a handler is attached and the reading is not
        /// null, so a null reading is dropped instead of being passed to handlers.
        /// </summary>
        private static void DoItemUpdated(ReadingModel reading)
        {
            if (ItemUpdated != null && reading != null)
            {
                ItemUpdated(reading);
            }
        }

        private static void DoItemRemoved(ReadingModel reading)
        {
            if (ItemRemoved != null && reading != null)
            {
                ItemRemoved(reading);
            }
        }
                
        private static void DoItemEdited(ReadingModel reading)
        {
            if (ItemEdited != null && reading != null)
            {
                ItemEdited(reading);
            }
        }

        private static void DoItemDeleted(ReadingModel reading)
        {
            if (ItemDeleted != null && reading != null)
            {
                ItemDeleted(reading);
            }
        }

        /// <summary>
        /// Goes through PendingItemCount, so it returns -1 rather than 0 when the cached list is
        /// null.
        /// </summary>
        public static int CountPendingItems()
        {
            return s_instance.CacheData.PendingItemCount;
        }

        /// <summary>
        /// Returns the live cached reading with the earliest PendingTime, not a copy. If no reading
        /// has a time, it returns the first one in list order that has a pending copy, and null
        /// when nothing is pending.
        /// </summary>
        public static ReadingModel GetNextPendingReading()
        {
            return s_instance.CacheData.GetOldestReadingWithPending();
        }

        /// <summary>
        /// A null or empty directory falls back to the Xamarin.Essentials cache directory. The hint
        /// stored afterwards is the cycle start used by FindRecommendedDayForDate and
        /// LookupLatestCycleDate when no reading supplies one.
        /// </summary>
        public static void Init(string username, string directory = null, DateTime? CurrentCycleHint = null)
        {
            if (String.IsNullOrEmpty(directory))
            {
                directory = FileSystem.CacheDirectory;
            }
            AppDebug.Info("ReadingsCacheJSON: Init in {0} as {1}", directory, username);
            // Replacing s_instance here does not flush the data held by the previous instance.
            s_instance = new ReadingsCacheJSON(username, directory);
            s_instance.currentCycleStartHint = CurrentCycleHint;
        }

        /// <summary>
        /// Returns true when no cache exists yet or when the cache belongs to a different username,
        /// meaning Init has to run for this user.
        /// </summary>
        public static bool NeedsInit(string username)
        {
            if (s_instance == null)
            {
                return true;
            }
            if (s_instance.m_username != username)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Legacy file name without a user suffix, which the constructor migrates.
        /// </summary>
        private string CACHE_FILENAME = "ReadingsCache.json";
        /// <summary>
        /// Per-user file name, with {0} replaced by the username; for example user42 gives
        /// ReadingsCache_user42.json.
        /// </summary>
        private string CACHE_FILENAME_TEMPLATE = "ReadingsCache_{0}.json";

        string m_rootFileName;
        string m_username;
        CacheDataModel CacheData;

        /// <summary>
        /// Creates the directory if needed, migrates the legacy file and then loads the JSON. A
        /// load failure is logged and leaves an empty model, and User is overwritten with the given
        /// username in every case.
        /// </summary>
        public ReadingsCacheJSON(string username, string dirName)
        {
            if (!AppDirectory.Exists(dirName))
            {
                AppDirectory.Create(dirName);
            }
            m_username = username;
            m_rootFileName = Path.Combine(dirName, String.Format(CACHE_FILENAME_TEMPLATE, m_username));

            string oldPath = Path.Combine(dirName, CACHE_FILENAME);
            // The legacy file is renamed only when a username exists and no per-user file is
            // present yet. When both files exist, the legacy one is left in place and ignored.
            if (AppFile.Exists(oldPath) && !string.IsNullOrEmpty(m_username))
            {
                if (!AppFile.Exists(m_rootFileName))
                {
                    AppFile.Rename(oldPath, m_rootFileName);
                }
            }
            if (AppFile.Exists(m_rootFileName))
            {
                try
                {
                    using (StreamReader reader = File.OpenText(m_rootFileName))
                    {
                        JsonSerializer serializer = new JsonSerializer();
                        // Empty file content deserializes to null, and the null check below turns
                        // that into an empty model.
                        CacheData = (CacheDataModel)serializer.Deserialize(reader, typeof(CacheDataModel));
                    }
                }
                catch (Exception e)
                {
                    AppDebug.Event("error", "cache_read_exception", e.Message);
                    AppDebug.Exception(e);
                }
            }
            // Reached both when no file existed and when reading the file threw.
            if (CacheData == null)
            {
                CacheData = new CacheDataModel();
            }
            CacheData.User = username;
        }

        /// <summary>
        /// The finalizer writes the cache one last time when the instance is collected, and it
        /// takes no lock.
        /// </summary>
        ~ReadingsCacheJSON()
        {
            FlushToDisk();
        }

        /// <summary>
        /// File.CreateText truncates and rewrites the whole file on every call. Write errors are
        /// logged and swallowed, so the in-memory cache stays current even when the copy on disk
        /// lags behind.
        /// </summary>
        private void FlushToDisk()
        {
            try
            {
                using (StreamWriter file = File.CreateText(m_rootFileName))
                {
                    JsonSerializer serializer = new JsonSerializer();
                    serializer.Serialize(file, CacheData);
                }
            }
            catch (Exception e)
            {
                AppDebug.Event("error", "cache_write_exception", e.Message);
                AppDebug.Exception(e);
            }
        }

        /// <summary>
        /// Logs the total count, but lists only the readings that carry a pending edit.
        /// </summary>
        void DebugCache()
        {
            AppDebug.Info("DebugCache - Count:{0}", CacheData.Readings.Count);
            foreach(ReadingModel reading in CacheData.Readings)
            {
                if (reading.PendingReading != null)
                {
                    AppDebug.Info(" - Cycle:{0}, Date:{1}, ID:{2}, Edit:{3}",
                        FormatUtil.ShortNumericDate(reading.CycleDate ?? DateTime.MinValue),
                        FormatUtil.ShortNumericDate(reading.Date),
                        reading.Id, reading.PendingReading != null ? "Yes": "No");
                }
            }

        }





        static DateTime? s_latestCycleDate;
        /// <summary>
        /// Fallback cycle start set by Init or UpdateCycleStartHint, and consulted only when no
        /// reading gives a cycle date.
        /// </summary>
        DateTime? currentCycleStartHint;

        public static DateTime? LatestCycleDate
        {
            get
            {
                if (s_latestCycleDate != null)
                {
                    return s_latestCycleDate;
                }

                return null;
            }
        }

        /// <summary>
        /// Returns the cycle date of GetLatestReading, which is the reading with the highest cycle
        /// date and then the latest date. When such a reading exists, its cycle date is returned
        /// even if it is null, and the hint is only tried when the cache is empty.
        /// </summary>
        private static DateTime? LookupLatestCycleDate()
        {
            ReadingModel reading = GetLatestReading();

            if (reading != null)
            {
                return reading.CycleDate;
            }
            else if (s_instance.currentCycleStartHint != null)
            {
                return s_instance.currentCycleStartHint;
            }
            return null;
        }

        /// <summary>
        /// Does nothing before Init.
        /// </summary>
        public static void UpdateCycleStartHint(DateTime? cycleStartHint)
        {
            if (s_instance != null)
            {
                s_instance.currentCycleStartHint = cycleStartHint;
            }
        }


        // Update a series of readings to have a new cycle date,
        // only the readings that define the current cycle will be updated
        // set removeFertility true to remove old fertility data
        public static List<ReadingModel> AdjustReadingsBeforeForCycleDay(DateTime cycleDate, DateTime currentDate, bool removeFertility, int? cl = null, int? ms = null)
        {
            List<ReadingModel> results = new List<ReadingModel>();
            // All matching readings are changed under the lock and the file is written once at the
            // end. No events are raised, and the returned list holds the live cached readings
            // rather than copies.
            lock (s_instance)
            {
                foreach (ReadingModel reading in s_instance.CacheData.Readings)
                {
                    DateTime readingCycleDate;
                    // Any reading without a cycle date ends the whole call, even a reading outside
                    // the range. Readings handled before it keep their in-memory changes, but the
                    // flush is skipped.
                    if (reading.CycleDate == null)
                    {
                        throw new Exception("CycleDate Unspecified in reading cache.");
                    }

                    readingCycleDate = reading.CycleDate.Value;

                    // A reading qualifies when it is dated on or after cycleDate and is either
                    // dated by currentDate or belongs to a cycle that started by currentDate. With
                    // cycleDate on the 1st and currentDate on the 10th, a reading from the 5th
                    // qualifies, while one from the 15th qualifies only if its own cycle date is
                    // on or before the 10th. currentDate keeps its time of day in these
                    // comparisons.
                    if (reading.Date.Date >= cycleDate.Date &&
                        ((reading.Date.Date <= currentDate) || (readingCycleDate.Date <= currentDate)))
                    {
                        AppDebug.Info("Reading {0} to cycle {1}", reading.Date, cycleDate.Date);

                        // The first adjustment copies the reading into PendingReading and stamps
                        // PendingTime. Later adjustments reuse that copy and keep its original
                        // time, so the reading holds its place in the oldest-first pending order.
                        if (reading.PendingReading == null)
                        {
                            reading.PendingReading = ReadingModel.DeepCopy(reading);
                            reading.PendingTime = DateTime.Now;
                        }
                        reading.PendingReading.CycleDate = cycleDate;
                        if (removeFertility)
                        {
                            reading.PendingReading.Color = FertilityCode.NONE;
                        }
                        // A non-positive cycle length is stored as null, so a cl of 0 or -3 clears
                        // the user cycle length. ms is stored as given, including null.
                        if (cl != null && cl.Value <= 0)
                        {
                            cl = null;
                        }
                        reading.PendingReading.UserCycleLength = cl;
                        reading.PendingReading.MedsStart = ms;
                        results.Add(reading);
                    }
                }
                s_instance.FlushToDisk();
            }
            return results;
        }

        /// <summary>
        /// Looks among readings dated on or before date and takes the one with the greatest cycle
        /// date, then the latest date. Its pending cycle date is preferred over the committed one,
        /// and noneValue is returned when no reading is dated by then.
        /// </summary>
        public static DateTime? FindRecommendedCycleDate(DateTime date, DateTime? noneValue = null)
        {
            ReadingModel reading = GetReadingByDate(date, CompareOperator.LessEqual, SortOperator.Descending);

            if (reading != null)
            {
                if (reading.PendingReading != null)
                {
                    if (reading.PendingReading.CycleDate != null)
                    {
                        return reading.PendingReading.CycleDate;
                    }
                }
                return reading.CycleDate;
            }
            return noneValue;
        }

        /// <summary>
        /// Falls back to the cycle start hint only when the hint does not lie after date, and
        /// returns -1 when neither source gives a cycle start. For example, a hint on the 20th
        /// asked about the 15th yields -1.
        /// </summary>
        public static int FindRecommendedDayForDate(DateTime date)
        {
            DateTime? cycleDate = FindRecommendedCycleDate(date);
            if (cycleDate == null)
            {
                if (s_instance.currentCycleStartHint != null && s_instance.currentCycleStartHint.Value <= date)
                {
                    cycleDate = s_instance.currentCycleStartHint;
                }
            }

            if (cycleDate != null)
            {
                return CycleUtilities.CycleDayFromReadingDateAndCycleDate(date, cycleDate.Value);
            }

            return -1;
        }

        /// <summary>
        /// Compares reading dates, not cycle days. It returns true at the first reading whose Date
        /// formats to the same short numeric string as an earlier one, and it runs without the
        /// lock.
        /// </summary>
        public static bool DetectDuplicateCycleDays()
        {
            List<string> dates = new List<string>();
            foreach (ReadingModel reading in s_instance.CacheData.Readings)
            {
                string currentDate = FormatUtil.ShortNumericDate(reading.Date);
                if (dates.Contains(currentDate))
                {
                    return true;
                }
                dates.Add(currentDate);
            }
            return false;
        }

        /// <summary>
        /// Swaps a cached reading for its pending copy, which becomes the committed reading at the
        /// end of the list. Nothing is locked, written or announced here, so the change lives only
        /// in memory until FlushToDisk runs.
        /// </summary>
        public static void ReconcileEditedReading(ReadingModel reading)
        {
            if (reading != null && reading.PendingReading != null)
            {
                if (s_instance.CacheData.Readings.Contains(reading))
                {
                    s_instance.CacheData.Readings.Remove(reading);
                    s_instance.CacheData.Readings.Add(reading.PendingReading);
                }
            }
        }

        /// <summary>
        /// Attaches the edit to a cached reading through SaveForLater, writes the file, and raises
        /// ItemEdited with the cached reading that now holds the pending copy. That same reading is
        /// returned, and null input returns null.
        /// </summary>
        public static ReadingModel SubmitReadingEdit(ReadingModel reading)
        {
            ReadingModel savedReading = null;
            if (reading != null)
            {
                lock (s_instance)
                {
                    savedReading = s_instance.CacheData.SaveForLater(reading);
                    s_instance.FlushToDisk();
                    DoItemEdited(savedReading);
                }
            }
            return savedReading;
        }

        // For saving reading edits we retain a link to the previous version of reading
        // To allow us to send changes to server when we get available network access
        public static void SaveReading(ReadingModel reading)
        {
            if (reading != null)
            {
                lock (s_instance)
                {
                    // Id 0 is refused. Negative Ids are accepted, but they collide only through
                    // list equality and never through the Id scan below.
                    if (reading.Id == 0)
                    {
                        throw new NotSupportedException("Readings Must Have Valid ID to be saved directly to cache.");
                    }
                    List<ReadingModel> collided = new List<ReadingModel>();
                    // Collisions are the equal list entry plus, for server Ids, every cached
                    // reading with the same Id. The Contains check on collided keeps one object
                    // from being handled twice.
                    if (s_instance.CacheData.Readings.Contains(reading))
                    {
                        collided.Add(reading);
                    }
                    if (reading.Id > 0)
                    {
                        // Server Reading
                        foreach (ReadingModel r in s_instance.CacheData.Readings)
                        {
                            if (r.Id == reading.Id && !collided.Contains(r))
                            {
                                collided.Add(r);
                            }
                        }
                    }
                    // Check if this is a new reading
                    bool hasChanges = false;
                    if (collided.Count > 0)
                    {
                        // Serialized before any pending data is moved, so it reflects the incoming
                        // reading exactly as received.
                        string encodedReading = JsonConvert.SerializeObject(reading);
                        foreach (ReadingModel r in collided)
                        {
                            // A pending edit on the cached version survives a server refresh by
                            // moving to the incoming reading together with its PendingTime, and
                            // the old object is cleared of both.
                            if (reading.PendingReading == null && r.PendingReading != null)
                            {
                                reading.PendingReading = r.PendingReading;
                                reading.PendingTime = r.PendingTime;
                                r.PendingTime = null;
                                r.PendingReading = null;
                                hasChanges = true;
                            }
                            s_instance.CacheData.Readings.Remove(r);
                            // Any difference between the JSON forms of the old entry and the
                            // incoming reading also counts as a change. A server reading identical
                            // to the cached one, with no pending edit, raises no event, while a
                            // new Id or an altered field raises ItemUpdated.
                            if (JsonConvert.SerializeObject(r) != encodedReading)
                            {
                                hasChanges = true;
                            }
                        }
                    }
                    // The incoming object itself is stored, at the end of the list. The file is
                    // not written here, which is why MergeRemoteReadingList flushes after its
                    // loop.
                    s_instance.CacheData.Readings.Add(reading);

                    if (collided.Count == 0 || hasChanges)
                    {
                        DoItemUpdated(reading);
                    }
                }
            }
        }

        /// <summary>
        /// Each reading in the cycle is fetched as a deep copy, given the new length and submitted
        /// as a pending edit, so the committed readings stay unchanged and the file is written once
        /// per reading. SubmitReadingEdit takes the lock on s_instance again, which works because
        /// C# locks are reentrant on the same thread.
        /// </summary>
        public static List<ReadingModel> UpdateCycleLengthForCycleDate(DateTime cycleDate, int cycleLength)
        {
            List<ReadingModel> results = new List<ReadingModel>();
            lock (s_instance)
            {
                IEnumerable<ReadingModel> readingsToEdit = GetReadingsByCycleDate(
                    cycleDate,
                    SortOperator.None,
                    0,
                    true);

                foreach(ReadingModel reading in readingsToEdit)
                {
                    reading.UserCycleLength = cycleLength;
                    SubmitReadingEdit(reading);
                }
            }
            return results;
        }

        /// <summary>
        /// Turns the operator into an inclusive day range and passes it to GetReadingsInDateSpan,
        /// which returns copies. NotEqual throws, and None or any other value falls through to the
        /// full range.
        /// </summary>
        public static IEnumerable<ReadingModel> GetReadingsByReadingDate(
            DateTime readingDateQuery, 
            CompareOperator compareOp = CompareOperator.Equal, 
            SortOperator sortOp = SortOperator.Ascending, 
            int limit = 0)
        {
            List<ReadingModel> returnValues = new List<ReadingModel>();
            lock (s_instance)
            {
                DateTime minDateFilter;
                DateTime maxDateFilter;

                switch (compareOp)
                {
                    case CompareOperator.Equal:
                        minDateFilter = maxDateFilter = readingDateQuery;
                        break;

                    case CompareOperator.NotEqual:
                        throw new NotImplementedException();

                    // Strict bounds shift by one day: Greater with the 10th gives the 11th onward,
                    // and Less gives up to the 9th. AddDays throws at DateTime.MaxValue or
                    // MinValue, so GetLatestReading passes None with MaxValue, which takes the
                    // default branch instead.
                    case CompareOperator.Greater:
                        minDateFilter = readingDateQuery.AddDays(1);
                        maxDateFilter = DateTime.MaxValue;
                        break;

                    case CompareOperator.GreaterEqual:
                        minDateFilter = readingDateQuery;
                        maxDateFilter = DateTime.MaxValue;
                        break;

                    case CompareOperator.Less:
                        minDateFilter = DateTime.MinValue;
                        maxDateFilter = readingDateQuery.AddDays(-1);
                        break;

                    case CompareOperator.LessEqual:
                        minDateFilter = DateTime.MinValue;
                        maxDateFilter = readingDateQuery;
                        break;
                    default:
                        minDateFilter = DateTime.MinValue;
                        maxDateFilter = DateTime.MaxValue;
                        break;
                }
                foreach (ReadingModel reading in GetReadingsInDateSpan(
                    minDateFilter,
                    maxDateFilter,
                    sortOp,
                    limit,
                    true))
                {
                    if (reading != null)
                    {
                        returnValues.Add(reading);
                    }
                }
            }
            return returnValues;
        }

        /// <summary>
        /// Returns 0 when the list is null.
        /// </summary>
        public static int CountReadings()
        {
            int count = 0;
            lock (s_instance)
            {
                if (s_instance.CacheData.Readings != null)
                {
                    count = s_instance.CacheData.Readings.Count;
                }
            }
            return count;
        }

        /// <summary>
        /// The enum name is used as the column string, so only OralReadingTime and
        /// VaginalReadingTime are accepted by the string overload.
        /// </summary>
        public static int CountReadingsWithDataForDaySpan(Keys colKey, DateTime dateFrom, DateTime dateTo)
        {
            return CountReadingsWithDataForDaySpan(colKey.ToString(), dateFrom, dateTo);
        }


        // Returns a list of readings that have the requested date
        // can get multiple if there were mulitple with same date because of Id being zero due to local edit
        // Can sort by cycle day, with null cycle days at the end
        // returns null if no relevant readings found
        private static List<ReadingModel> GetReadingsByCycleDate(DateTime cycleDate, SortOperator sortOp = SortOperator.None, int limit = 0, bool makeCopy = true)
        {
            List<ReadingModel> readingsFound = new List<ReadingModel>();
            List<ReadingModel> returnValues = new List<ReadingModel>();

            foreach (ReadingModel reading in s_instance.CacheData.Readings)
            {
                // Value is read without a null check, so a reading that lacks a cycle date throws
                // here.
                if (reading.CycleDate.Value.Date == cycleDate.Date)
                {
                    readingsFound.Add(reading);
                }
            }
            switch(sortOp)
            {
                case SortOperator.Ascending:
                    readingsFound = readingsFound.OrderBy(x => x.CycleDate)
                        .ThenBy(x => x.Date).ToList();
                    break;
                case SortOperator.Descending:
                    readingsFound = readingsFound.OrderByDescending(x => x.CycleDate)
                        .ThenByDescending(x => x.Date).ToList();
                    break;
                default: break;
            }
            // A limit larger than the number of matches leaves the list whole, and 0 means no
            // limit; for example, a limit of 1 over three matches keeps only the first one after
            // sorting.
            if (limit > 0 && limit <= readingsFound.Count)
            {
                readingsFound = readingsFound.GetRange(0, limit);
            }
            foreach(ReadingModel reading in readingsFound)
            {
                // Deep copies let callers change the results without touching the cached readings,
                // while makeCopy false hands out the live objects.
                if (makeCopy)
                {
                    returnValues.Add(ReadingModel.DeepCopy(reading));
                }
                else
                {
                    returnValues.Add(reading);
                }
            }
            return returnValues;
        }

        /// <summary>
        /// Works like GetReadingsByCycleDate but filters on reading date. Both bounds are cut to
        /// the day and are inclusive, so any time of day on either bound is ignored.
        /// </summary>
        private static IEnumerable<ReadingModel> GetReadingsInDateSpan(
            DateTime dateFrom, DateTime dateTo, 
            SortOperator sortOp = SortOperator.None, 
            int limit = 0, bool makeCopy = true)
        {
            List<ReadingModel> readingsFound = new List<ReadingModel>();
            List<ReadingModel> returnValues = new List<ReadingModel>();

            dateFrom = dateFrom.Date;
            dateTo = dateTo.Date;

            foreach (ReadingModel reading in s_instance.CacheData.Readings)
            {
                DateTime date = reading.Date;
                if (date.Date >= dateFrom.Date && date.Date <= dateTo.Date)
                {
                    readingsFound.Add(reading);
                }
            }
            switch (sortOp)
            {
                // Sorting is by cycle date first, so the first ascending result comes from the
                // earliest cycle and is not necessarily the earliest reading date. The default
                // comparer places a null cycle date first when ascending and last when descending.
                case SortOperator.Ascending:
                    readingsFound = readingsFound.OrderBy(x => x.CycleDate)
                        .ThenBy(x => x.Date).ToList();
                    break;
                case SortOperator.Descending:
                    readingsFound = readingsFound.OrderByDescending(x => x.CycleDate)
                        .ThenByDescending(x => x.Date).ToList();
                    break;
                default: break;
            }
            if (limit > 0 && limit <= readingsFound.Count)
            {
                readingsFound = readingsFound.GetRange(0, limit);
            }
            foreach (ReadingModel reading in readingsFound)
            {
                if (makeCopy)
                {
                    returnValues.Add(ReadingModel.DeepCopy(reading));
                }
                else
                {
                    returnValues.Add(reading);
                }
            }
            return returnValues;
        }

        public static int CountReadingsWithDataForDaySpan(string colName, DateTime dateFrom, DateTime dateTo)
        {
            int count = 0;
            lock (s_instance)
            {
                // Counts readings in the inclusive day span whose chosen reading has a time other
                // than DateTime.MinValue, so a reading object with a default time counts as having
                // no data. An unknown column name throws only when at least one reading lies in
                // the span.
                foreach (ReadingModel reading in GetReadingsInDateSpan(dateFrom.Date, dateTo.Date))
                {

                    switch (colName)
                    {
                        case "OralReadingTime":
                            if (reading.OralReading != null &&
                                reading.OralReading.Time != DateTime.MinValue)
                            {
                                count++;
                            }
                            break;

                        case "VaginalReadingTime":
                            if (reading.VaginalReading != null &&
                                reading.VaginalReading.Time != DateTime.MinValue)
                            {
                                count++;
                            }
                            break;
                        default:
                            throw new NotImplementedException(colName);
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// Names match the column strings that CountReadingsWithDataForDaySpan compares against
        /// after calling ToString.
        /// </summary>
        public enum Keys
        {
            Date,
            CycleDay,
            CycleDate,
            OralReading,
            OralReadingTime,
            OralReadingSource,
            VaginalReading,
            VaginalReadingTime,
            VaginalReadingSource
        }

        /// <summary>
        /// MaxValue with None selects the whole cache. The result is a copy of the reading with the
        /// highest cycle date, ties broken by the latest reading date, or null when the cache is
        /// empty.
        /// </summary>
        public static ReadingModel GetLatestReading()
        {
            IEnumerable<ReadingModel> reading = GetReadingsByReadingDate(DateTime.MaxValue, CompareOperator.None, SortOperator.Descending, 1);
            if (reading.Count() > 0)
            {
                return reading.ElementAt(0);
            }
            return null;
        }

        /// <summary>
        /// Same query in ascending order, giving the lowest cycle date and then the earliest
        /// reading date. The MaxValue argument is ignored by the None branch.
        /// </summary>
        public static ReadingModel GetEarliestReading()
        {
            IEnumerable<ReadingModel> reading = GetReadingsByReadingDate(DateTime.MaxValue, CompareOperator.None, SortOperator.Ascending, 1);
            if (reading.Count() > 0)
            {
                return reading.ElementAt(0);
            }
            return null;
        }

        /// <summary>
        /// Returns a copy of one reading from the given cycle, which with the default Descending
        /// order is the latest-dated reading in it.
        /// </summary>
        public static ReadingModel GetReadingByCycleDate(DateTime date, SortOperator sortOp = SortOperator.Descending)
        {
            List<ReadingModel> readingResult = GetReadingsByCycleDate(date, sortOp, 1);
            if (readingResult.Count() > 0)
            {
                return readingResult.ElementAt(0);
            }
            return null;
        }

        /// <summary>
        /// With the default None sort and several readings on one day, the first one in list order
        /// is returned.
        /// </summary>
        public static ReadingModel GetReadingByDate(DateTime date, CompareOperator compareOp = CompareOperator.Equal, SortOperator sortOp = SortOperator.None)
        {
            IEnumerable<ReadingModel> readingResult = GetReadingsByReadingDate(date, compareOp, sortOp, 1);
            if (readingResult.Count() > 0)
            {
                return readingResult.ElementAt(0);
            }
            return null;
        }

        /// <summary>
        /// Removes readings from the front one at a time through RemoveReading, so each one raises
        /// ItemRemoved. The file is not written.
        /// </summary>
        public static void ClearReadings()
        {
            lock (s_instance)
            {
                while (s_instance.CacheData.Readings.Count > 0)
                {
                    RemoveReading(s_instance.CacheData.Readings[0]);
                }
            }
        }

        /// <summary>
        /// Public way to reach FlushToDisk after changes made through methods that do not write the
        /// file themselves.
        /// </summary>
        public static void PersistCache()
        {
            s_instance.FlushToDisk();
        }

        public static void RemoveReading(ReadingModel reading, bool isLocalEdit = false)
        {
            lock (s_instance)
            {
                // Membership uses the list's equality check. A reading that is not found only logs
                // a warning and raises no event, and the file is not written either way.
                if (s_instance.CacheData.Readings.Contains(reading))
                {
                    AppDebug.Info(string.Format("Removing day Date:{0} Id:{1}",
                        reading.Date,
                        reading.Id));

                    s_instance.CacheData.Readings.Remove(reading);
                    if (isLocalEdit)
                    {
                        DoItemDeleted(reading); // Previously Synced Server Reading Deleted by local user
                    }
                    else
                    {
                        DoItemRemoved(reading); // Server Side Deleted Reading
                    }
                }
                else
                {
                    AppDebug.Warn(string.Format("Tried to remove non existent reading Date:{0} Id:{1}",
                        reading.Date,
                        reading.Id));
                }
            }
        }

        public static void RemoveReadingById(int id, bool isLocalEdit = false)
        {
            lock (s_instance)
            {
                // Matches are gathered first because removing from CacheData.Readings while
                // enumerating it would throw InvalidOperationException. Every reading with the Id
                // is removed and raises its own event.
                List<ReadingModel> readingsToRemove = new List<ReadingModel>();
                foreach (ReadingModel reading in s_instance.CacheData.Readings)
                {
                    if (reading.Id == id)
                    {
                        readingsToRemove.Add(reading);
                    }
                }

                foreach (ReadingModel reading in readingsToRemove)
                {
                    RemoveReading(reading, isLocalEdit);
                }
            }
        }

        public static void MergeRemoteReadingList(List<ReadingModel> remoteReadings)
        {
            // Null input is ignored. With local Ids 5, 7 and -1 and remote Ids 5 and 9, reading 7
            // is removed with ItemRemoved, -1 stays as a local-only reading, 5 is replaced through
            // SaveReading, and 9 is added with ItemUpdated.
            if (remoteReadings != null)
            {
                lock (s_instance)
                {
                    AppDebug.Info("MergeRemoteReadingList - Count:{0}", remoteReadings.Count);

                    List<int> remoteIds = new List<int>();
                    foreach (ReadingModel reading in remoteReadings)
                    {
                        remoteIds.Add(reading.Id);
                    }

                    List<ReadingModel> localReadings = s_instance.CacheData.Readings;
                    if (localReadings != null)
                    {
                        List<ReadingModel> toRemove = new List<ReadingModel>();
                        foreach (ReadingModel reading in localReadings)
                        {
                            // Only server Ids that are missing from the remote list are dropped,
                            // and any pending edit attached to such a reading is dropped with it.
                            if (reading.Id > 0 && !remoteIds.Contains(reading.Id))
                            {
                                toRemove.Add(reading);
                            }
                        }

                        foreach (ReadingModel reading in toRemove)
                        {
                            AppDebug.Info(" - Removing: Cycle:{0}, Date:{1}, Id:{2}",
                            FormatUtil.ShortNumericDate(reading.CycleDate ?? DateTime.MinValue),
                            FormatUtil.ShortNumericDate(reading.Date),
                            reading.Id);

                            RemoveReading(reading);
                        }

                    }

                    foreach (ReadingModel reading in remoteReadings)
                    {
                        // SaveReading throws for a remote Id of 0, which ends the merge before the
                        // flush below.
                        SaveReading(reading);
                    }
                    s_instance.FlushToDisk();
                }
            }
        }



        public enum CacheDataItemAction
        {
            Unknown,
            Edit,
            Delete
        }

        /// <summary>
        /// Pairs an action with the reading it applies to and the time it was edited.
        /// </summary>
        public class CacheDataItem
        {
            public CacheDataItemAction Action { get; set; }
            public DateTime DateEdited { get; set; }
            public ReadingModel Reading { get; set; }
        }

        /// <summary>
        /// Shape of the cache file: the owning user, an update stamp and the reading list. JSON.NET
        /// fills these public properties on load and writes them back in FlushToDisk.
        /// </summary>
        class CacheDataModel
        {
            public string User { get; set; }
            public DateTime ReadingsUpdated { get; set; }

            public List<ReadingModel> Readings { get; set; }

            public CacheDataModel()
            {
                ReadingsUpdated = DateTime.MinValue;
                Readings = new List<ReadingModel>();
            }


            /// <summary>
            /// Server Ids are matched by Id and other Ids by calendar day, with the first match
            /// winning. The edit is deep-copied so the caller's object stays separate from the
            /// cache, and null input returns null.
            /// </summary>
            public ReadingModel SaveForLater(ReadingModel editedReading)
            {
                // Keep History
                // Do not commit to cache now because server may still prefer the readings data we already have
                // Get the instance of the reading we want to associate the pending changes with
                // This can either be the one it is replacing on the server or a new date
                ReadingModel toEdit = null;
                if (editedReading != null)
                {
                    if (editedReading.Id > 0)
                    {
                        foreach (ReadingModel reading in this.Readings)
                        {
                            if (reading.Id == editedReading.Id)
                            {
                                toEdit = reading;
                                break;
                            }
                        }
                    }
                    else
                    {
                        foreach (ReadingModel reading in this.Readings)
                        {
                            if (reading.Date.Date == editedReading.Date.Date)
                            {
                                toEdit = reading;
                                break;
                            }
                        }
                    }

                    // The placeholder holds only the date and cycle date, and everything else
                    // comes through the pending copy.
                    if (toEdit == null)
                    {
                        // New Local Date Not Already Existing
                        toEdit = new ReadingModel() { Date = editedReading.Date, CycleDate = editedReading.CycleDate };
                        this.Readings.Add(toEdit);
                    }

                    // Associate the new data with this instance
                    toEdit.SubmitPendingReading(ReadingModel.DeepCopy(editedReading));
                }

                return toEdit;
            }

            /// <summary>
            /// Counts the readings that hold a pending copy, returning -1 for a null list so that
            /// it is told apart from an empty one.
            /// </summary>
            public int PendingItemCount
            {
                get
                {
                    if (Readings != null)
                    {
                        int count = 0;
                        foreach (ReadingModel reading in Readings)
                        {
                            if (reading.PendingReading != null)
                            {
                                count++;
                            }
                        }
                        return count;
                    }
                    return -1;
                }
            }

            public ReadingModel GetOldestReadingWithPending()
            {
                ReadingModel returnValue = null;
                if (Readings != null)
                {
                    foreach (ReadingModel reading in Readings)
                    {
                        if (reading.PendingTime != null)
                        {
                            if (returnValue != null)
                            {
                                // Keeps the reading with the earliest PendingTime, since a later
                                // or equal time is skipped. Ties keep the first one found in list
                                // order.
                                if (reading.PendingTime >= returnValue.PendingTime)
                                {
                                    continue;
                                }
                            }
                            returnValue = reading;
                        }
                    }
                    // Fallback for pending copies that have no PendingTime: the first such reading
                    // in list order is used.
                    if (returnValue == null)
                    {
                        foreach (ReadingModel reading in Readings)
                        {
                            if (reading.PendingReading != null)
                            {
                                returnValue = reading;
                                break;
                            }
                        }
                    }
                }
                return returnValue;
            }
        }
    }
}
