/*
 * Holds the settings shared by schedulable rules (stores, order classes, active days, and date and
 * time windows) and turns them into a Cron entry. AsCron copies the date, time, comment and index
 * fields and adds a cron string from GenerateCronTime. That string has a fixed five-field prefix
 * followed by day, store and order-class fields. GetRuleId assigns a new Guid the first time it is
 * read while RuleId is empty, so ToString and AsCron report the same id afterwards. The JSON
 * converter attribute picks one of the listed known subtypes by matching the property names in the
 * incoming object.
 */
using Newtonsoft.Json;
using ZALDAFEN.Services.Contracts.Models.Enums;
using ZALDAFEN.Services.Contracts.Models.Orders;
using log4net;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Runtime.Serialization;
using ZALDAFEN.Services.Contracts.Tools.Converters;

namespace ZALDAFEN.Services.Contracts.Models.Rules
{
    /// <summary>
    /// Rule type must match named objects in the database table "Rules".
    /// </summary>
    [KnownType(typeof(EnableProduct))]
    [KnownType(typeof(DisableProduct))]
    [KnownType(typeof(EnableCategory))]
    [KnownType(typeof(DisableCategory))]
    [KnownType(typeof(ReplaceProduct))]
    [JsonConverter(typeof(KnownTypeConverter<IBaseRule>))]
    public class BaseRule : IBaseRule
    {        
        private static readonly ILog Log = LogManager.GetLogger(typeof(BaseRule));

        public Guid RuleId { get; set; }
        public IncludeOptions IncludeTypeStore { get; set; }
        [Range(0,10000, ErrorMessage = "A number between 0 and 10000.")]
        public int RuleIndex { get; set; }
        /// <summary>
        /// GenerateCronTime reads this together with IncludeTypeStore, and an empty list means
        /// every store whatever the option.
        /// </summary>
        public List<int> StoreIds { get; set; }
        public OrderClass[] OrderClasses { get; set; }
        [Required(AllowEmptyStrings = false, ErrorMessage = "Comment is required.")]
        public string Comment { get; set; }
        [RegularExpression(@"\d{2}:\d{2}:\d{2}", ErrorMessage = "Time is invalid. 'HH:mm:ss' is required.")]
        public TimeSpan StartTime { get; set; }
        [RegularExpression(@"\d{2}:\d{2}:\d{2}", ErrorMessage = "Time is invalid. 'HH:mm:ss' is required.")]
        public TimeSpan EndTime { get; set; }
        public WeekDays ActiveDays { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public DateTime CreateDate { get; set; }
        public string ChangedBy { get; set; }
        public DateTime ChangeDate { get; set; }

        /// <summary>
        /// Gives the runtime class name, for example "DisableCategory" for that subtype, rather
        /// than a stored value.
        /// </summary>
        public string Type { get => this.GetType().Name; }

        /// <summary>
        /// The defaults describe an unrestricted rule: every day, dates from MinValue to MaxValue,
        /// and empty store and order-class lists that GenerateCronTime renders as "*".
        /// </summary>
        public BaseRule()
        {
            RuleId = Guid.Empty;
            StoreIds = new List<int>();
            OrderClasses = new OrderClass[0];
            CreateDate = DateTime.Now;
            StartDate = DateTime.MinValue;
            StartTime = new TimeSpan(0, 0, 0);
            // One tick short of a day, that is 23:59:59.9999999, so the default time window covers
            // the whole day.
            EndTime = new TimeSpan(TimeSpan.TicksPerDay - 1);
            EndDate = DateTime.MaxValue;
            ActiveDays = WeekDays.AllDays;
            ChangedBy = "";
            RuleIndex = 0;
        }

        /// <summary>
        /// Reading this has a side effect: an empty RuleId is replaced by a new Guid and kept, so
        /// later ToString or AsCron calls report the same id.
        /// </summary>
        protected Guid GetRuleId
        {
            get
            {
                if (RuleId == Guid.Empty)
                {
                    RuleId = Guid.NewGuid();
                }

                return RuleId;
            }
        }

        public override string ToString()
        {

            // Null or empty store and order-class lists print as "*", which matches how the cron
            // string treats them.
            return $"Id: {GetRuleId}, Type: {GetType().Name}, Comment: {Comment ?? "-"}, IncludeTypeStore: {IncludeTypeStore}, StoreIds: {((StoreIds == null || !StoreIds.Any()) ? "*" : string.Join<int>(",", StoreIds))}, OrderClasses: {((OrderClasses == null || !OrderClasses.Any()) ? "*" : string.Join<OrderClass>(",", OrderClasses))}, ActiveDays: {this.ActiveDays}, StartDate: {StartDate}, EndDate: {EndDate}, StartTime: {StartTime}, EndTime: {EndTime}, CreateDate: {CreateDate}, ChangedBy: {ChangedBy}";
        }

        public virtual Cron AsCron()
        {
            return new Cron
            {
                Id = GetRuleId,
                CronTime = GenerateCronTime(),
                ValidFromDate = StartDate,
                ValidToDate = EndDate,
                ValidFromTime = StartTime,
                ValidToTime = EndTime,
                Comment = Comment,
                OrderIndex = RuleIndex
            };
        }

        /// <summary>
        /// Null or empty input gives an empty string, so the subclass ToString texts end with "Ids:
        /// " when nothing is set.
        /// </summary>
        protected string ArrayAsString(int[] arr, string separator = ",")
        {
            if (arr == null || arr.Length < 1)
            {
                return "";
            }
            return string.Join<int>(separator, arr);
        }

        /// <summary>
        /// Null or empty input gives an empty array; otherwise each int is boxed as dynamic.
        /// </summary>
        protected dynamic[] ArrayAsDynamic(int[] arr, string separator = ",")
        {
            if (arr == null || arr.Length < 1)
            {
                return (new dynamic[0]);
            }

            return arr.Cast<dynamic>().ToArray();
        }

        /// <summary>
        /// Puts name in front of the elements; the result is the lazy sequence from Concat, not an
        /// array.
        /// </summary>
        protected dynamic CombinedArrayAsDynamic(string name, dynamic[] arr)
        {
            return (new dynamic[] { name }).Concat(arr);
        }

        protected string GenerateCronTime()
        {
            // Only the first class is compared with Both; otherwise the numeric enum values are
            // joined with commas.
            string orderClasses = (!this.OrderClasses.Any() || (int)this.OrderClasses.First() == (int)OrderClass.Both) ? "*" : string.Join(",", this.OrderClasses.Select(x => (int)x));

            string stores;
            // Store rules ignore StoreIds and IncludeTypeStore entirely.
            if (this is BaseStoreRule)
            {
                stores = "*";
            }
            else
            if (IncludeTypeStore == IncludeOptions.Include && StoreIds.Any())
            {
                // The string starts empty, so the comma check below never fires; StoreIds [3, 7]
                // gives "3,7".
                stores = "";
                if (stores.Length > 0 && !stores.EndsWith(","))
                {
                    stores = $"{stores},";
                }
                stores = $"{stores}{string.Join(",", StoreIds)}";
            }
            else if (IncludeTypeStore == IncludeOptions.IncludeAllBut && StoreIds.Any())
            {
                // Exclusions follow a wildcard, so StoreIds [3, 7] gives "*,!3,!7".
                stores = "*";

                if (stores.Length > 0 && !stores.EndsWith(","))
                {
                    stores = $"{stores},";
                }

                stores = $"{stores}!{string.Join(",!", StoreIds)}";
            }
            else
            {
                // This branch is reached for any other option or for an empty StoreIds list.
                stores = "*";
            }

            string days = string.Empty;

            // None also ends as "*", because the per-day checks below find no flags to add.
            if (ActiveDays == WeekDays.None)
            {
                days = "*";
            }

            // HasFlag is true only when every bit of AllDays is set, so a partial set of days goes
            // through the per-day branch.
            if (ActiveDays.HasFlag(WeekDays.AllDays))
            {
                days = "*";
            }
            else
            {
                // Monday to Saturday map to 1 to 6 and Sunday maps to 0; Monday, Friday and Sunday
                // give "1,5,0" once the trailing comma is trimmed.
                if (ActiveDays.HasFlag(WeekDays.Monday))
                {
                    days = $"{days}1,";
                }
                if (ActiveDays.HasFlag(WeekDays.Thuesday))
                {
                    days = $"{days}2,";
                }
                if (ActiveDays.HasFlag(WeekDays.Wednesday))
                {
                    days = $"{days}3,";
                }
                if (ActiveDays.HasFlag(WeekDays.Thursday))
                {
                    days = $"{days}4,";
                }
                if (ActiveDays.HasFlag(WeekDays.Friday))
                {
                    days = $"{days}5,";
                }
                if (ActiveDays.HasFlag(WeekDays.Saturday))
                {
                    days = $"{days}6,";
                }
                if (ActiveDays.HasFlag(WeekDays.Sunday))
                {
                    days = $"{days}0,";
                }
            }

            days = days.Trim(',');

            // Example: Monday and Friday, included stores 3 and 7, and no order classes give "0 *
            // * * * 1,5 3,7 *".
            return $"0 * * * * {days} {stores} {orderClasses}";
        }

    }
}
