/*
 * Describes a scheduled rule: validity dates, a daily time window, an eight-field CronTime string,
 * the actions the rule carries, and ordering data. IsValidForStore reads the seventh CronTime
 * field as a store filter. It uses exclusion when the filter contains both "*" and "!", and
 * otherwise matches listed ids and inclusive ranges.
 */
using System;
using System.Linq;
using log4net;

namespace ZALDAFEN.Services.Contracts.Models.Rules
{
    public class Cron
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(Cron));

        public Guid Id { get; set; }
        public DateTime? ValidFromDate { get; set; }
        public DateTime? ValidToDate { get; set; }
        public TimeSpan ValidFromTime { get; set; }
        public TimeSpan ValidToTime { get; set; }

        /// <summary>
        /// string.Format("{0} {1} {2} {3} {4} {5} {6} {7}", Minute, Hour, Day, Month, WeekDay, Year, StoreIdFilter);
        /// </summary>
        public string CronTime { get; set; }

        /// <summary>
        /// Filled by the rule types' AsCron methods, each of which replaces it with its own action
        /// arrays.
        /// </summary>
        public object[] Actions { get; set; }

        public string Comment { get; set; }

        public DateTimeOffset CreateDate { get; set; }

        public double OrderIndex { get; set; }

        public Cron()
        {
            // Defaults: created now in local time, order index -1, and a daily window from
            // midnight to one tick before the next midnight (23:59:59.9999999), so the whole day
            // is covered.
            this.CreateDate = DateTimeOffset.Now;
            this.OrderIndex = -1;
            this.ValidFromTime = new TimeSpan(0, 0, 0);
            this.ValidToTime = new TimeSpan(TimeSpan.TicksPerDay - 1);
        }

        private string[] CronTimeParts
        {
            get
            {
                var seperators = new[]
                {
                    ' ',
                    '\t'
                };

                // A null CronTime is replaced on first read by eight wildcards, so this getter
                // also writes the property.
                if (this.CronTime == null)
                {
                    this.CronTime = "* * * * * * * *";
                }

                // Splits on single spaces or tabs without dropping empty entries. Two separators
                // in a row therefore add an empty field, the count differs from 8, and the getter
                // throws.
                var result = this.CronTime.Split(seperators);
                if (result.Length != 8)
                {
                    throw new Exception(string.Format("Invalid CronTime. ({0})", this.CronTime));
                }

                // result[6] contains a comma-seperated filter string for storeIds
                return result;
            }
        }

        public bool IsValidForStore(int storeId)
        {
            // For example, with CronTime "* * * * * * 44,58-67 *" the filter is "44,58-67".
            string storeIdFilter = this.CronTimeParts[6].Trim(); // filter for storeID: "44,58-67,22,50-65"

            if (storeIdFilter == "*" && storeIdFilter.Length == 1)
            {
                return true;
            }

            string[] filterParts = storeIdFilter.Split(',');

            // behaviour for usecase: all stores, but some should be excluded
            if (storeIdFilter.Contains("*") && storeIdFilter.Contains("!"))
            {
                Log.Debug($"Checks wheter store: {storeId} is valid for rule with filter: {storeIdFilter}");

                // For "*,!5,!7" the parts "!5" and "!7" give 5 and 7, so store 5 returns false and
                // store 6 returns true. Parts without "!", such as "*", are ignored, and
                // unparseable exclusions are logged and skipped.
                var exludedFilterParts = filterParts.Where(x => x.StartsWith("!")).Select(x => x.TrimStart('!'));
                foreach (var exludedFilterPart in exludedFilterParts)
                {
                    var exludedInteger = 0;

                    if (Int32.TryParse(exludedFilterPart, out exludedInteger))
                    {
                        if (exludedInteger == storeId)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        Log.Error("Bad value for exclude-integer. (" + exludedFilterPart + ")");
                    }
                }

                return true;
            }
            // behaviour for usecases: 1-3; 5,6,7; 1-5, 8-10
            else
            {
                // Parts are tried in order, and the first match returns true. With "44,58-67",
                // store 60 falls inside 58 to 67 inclusive, while store 45 matches nothing and
                // ends in false.
                foreach (var filterPart in filterParts)
                {
                    if (!filterPart.Contains('-'))
                    {
                        var integer = 0;

                        if (Int32.TryParse(filterPart.Trim(), out integer))
                        {
                            if (integer == storeId)
                            {
                                return true;
                            }
                        }
                        else
                        {
                            Log.Error("Bad value for integer. (" + filterPart + ")");
                        }
                    }
                    else // filterPart.Contains('-'))
                    {
                        var from = 0;
                        var to = 0;

                        // A part with more than one "-", or with a non-numeric bound, is logged
                        // and skipped. So is "-5", whose split leaves an empty first bound.
                        var interval = filterPart.Split('-');
                        if (interval.Length == 2 && Int32.TryParse(interval[0].Trim(), out from) &&
                            Int32.TryParse(interval[1].Trim(), out to))
                        {
                            if (storeId >= from && storeId <= to)
                            {
                                return true;
                            }
                        }
                        else
                        {
                            Log.Error("Bad value for interval. (" + filterPart + ")");
                        }
                    }
                }

                // Also reached when every part failed to parse, so a malformed filter does not
                // match the store.
                return false;
            }
        }

        public override string ToString()
        {
            // Produces for example "Cron [<id>]"; a derived type would show its own type name.
            return $"{GetType().Name} [{Id}]";
        }
    }
}
