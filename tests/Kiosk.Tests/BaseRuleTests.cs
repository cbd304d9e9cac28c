/*
 * Checks how rules become Cron entries and how stores are matched against them. AsCron builds a
 * CronTime of eight space-separated fields. These tests fix the sixth field to the active
 * weekdays, the seventh to the store filter and the eighth to the order classes, and
 * IsValidForStore parses the seventh. The last test checks a store's weekday opening hours.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using ZALDAFEN.Services.Contracts.Models.Enums;
using ZALDAFEN.Services.Contracts.Models.Orders;
using ZALDAFEN.Services.Contracts.Models.Rules;
using ZALDAFEN.Services.Contracts.Models.Stores;

namespace Kiosk.Tests
{
    public class BaseRuleTests
    {
        [Fact]
        public void A_rule_becomes_a_cron_entry_that_applies_to_its_days_and_stores()
        {
            // IncludeAllBut turns stores 3 and 7 into *,!3,!7, meaning every store but those two;
            // Monday and Friday become 1,5, counting Sunday as 0.
            var rule = new EnableProduct
            {
                ProductIds = new List<int> { 10, 11 },
                StoreIds = new List<int> { 3, 7 },
                IncludeTypeStore = IncludeOptions.IncludeAllBut,
                ActiveDays = WeekDays.Monday | WeekDays.Friday,
                Comment = "lunch",
                RuleIndex = 5
            };

            var cron = rule.AsCron();

            Assert.Equal("0 * * * * 1,5 *,!3,!7 *", cron.CronTime);
            Assert.NotEqual(Guid.Empty, cron.Id);
            // The cron reuses the rule's non-empty RuleId as its Id and the rule's RuleIndex as
            // its OrderIndex.
            Assert.Equal(rule.RuleId, cron.Id);
            Assert.Equal(5, cron.OrderIndex);
            // The first action is productShow followed by each product ID.
            Assert.Equal(new object[] { "productShow", 10, 11 }, ((IEnumerable<object>)cron.Actions[0]).ToArray());
            Assert.False(cron.IsValidForStore(3));
            Assert.True(cron.IsValidForStore(4));
        }

        /// <summary>
        /// DisableStore leaves the store field as * despite its store IDs, WeekDays.None means
        /// every day rather than none, and OrderClass.Both among the classes widens the last field
        /// to *.
        /// </summary>
        public static IEnumerable<object[]> CronTimes => new[]
        {
            new object[] { new EnableProduct { StoreIds = { 3, 7 } }, "0 * * * * * 3,7 *" },
            new object[] { new DisableStore { StoreIds = { 3 } }, "0 * * * * * * *" },
            new object[] { new EnableProduct { ActiveDays = WeekDays.None }, "0 * * * * * * *" },
            new object[] { new EnableProduct { ActiveDays = WeekDays.Saturday | WeekDays.Sunday }, "0 * * * * 6,0 * *" },
            new object[] { new EnableProduct { OrderClasses = new[] { (OrderClass)1, (OrderClass)2 } }, "0 * * * * * * 1,2" },
            new object[] { new EnableProduct { OrderClasses = new[] { OrderClass.Both, (OrderClass)2 } }, "0 * * * * * * *" },
        };

        [Theory]
        [MemberData(nameof(CronTimes))]
        public void The_cron_time_lists_included_stores_days_and_order_classes(BaseRule rule, string expected)
        {
            Assert.Equal(expected, rule.AsCron().CronTime);
        }

        /// <summary>
        /// Parts are comma-separated and a-b ranges are inclusive. An unreadable part such as x is
        /// skipped, and a reversed range such as 67-58 does not match 60.
        /// </summary>
        [Theory]
        [InlineData("44,58-67", 58, true)]
        [InlineData("44,58-67", 67, true)]
        [InlineData("44,58-67", 68, false)]
        [InlineData("44,58-67", 44, true)]
        [InlineData("x,5", 5, true)]
        [InlineData("67-58", 60, false)]
        [InlineData("*", 60, true)]
        public void A_store_filter_takes_lists_and_inclusive_ranges_and_skips_bad_parts(string filter, int storeId, bool valid)
        {
            var cron = new Cron { CronTime = $"0 * * * * * {filter} *" };

            Assert.Equal(valid, cron.IsValidForStore(storeId));
        }

        [Fact]
        public void A_cron_time_without_eight_parts_is_rejected_and_a_missing_one_means_every_store()
        {
            // A CronTime of seven fields throws, while a Cron with no CronTime at all matches
            // every store.
            Assert.Throws<Exception>(() => new Cron { CronTime = "0 * * * * * 5" }.IsValidForStore(5));
            Assert.True(new Cron().IsValidForStore(5));
        }

        [Fact]
        public void A_store_is_open_in_the_periods_of_its_open_weekdays_on_any_date()
        {
            // Only the time of day in a period counts, so the date part of the period does not
            // matter.
            var tenToTwo = new List<OpeningTime> { new OpeningTime { OpenTime = new DateTime(2000, 1, 1, 10, 0, 0), CloseTime = new DateTime(2000, 1, 1, 14, 0, 0) } };
            var store = new Store
            {
                TzdbTimeZoneId = "Europe/Stockholm",
                OpeningHours = new List<OpeningHours>
                {
                    new OpeningHours { DayOfWeek = DayOfWeek.Monday, IsOpen = true, OpeningPeriods = tenToTwo },
                    new OpeningHours { DayOfWeek = DayOfWeek.Tuesday, IsOpen = false, OpeningPeriods = tenToTwo }
                }
            };

            // 2026-12-14 is a Monday; Stockholm is at UTC+1 in winter.
            Assert.True(store.IsOpenAt(new DateTimeOffset(2026, 12, 14, 11, 0, 0, TimeSpan.FromHours(1))));
            // 15:00 local time is after the 14:00 close.
            Assert.False(store.IsOpenAt(new DateTimeOffset(2026, 12, 14, 15, 0, 0, TimeSpan.FromHours(1))));
            // The next day is a Tuesday, whose periods are ignored because IsOpen is false.
            Assert.False(store.IsOpenAt(new DateTimeOffset(2026, 12, 15, 11, 0, 0, TimeSpan.FromHours(1))));
        }
    }
}
