/*
 * Checks extension methods from the shared core tools. These are IsFoFilterMatch on integer ids,
 * FlattenRecursively on trees, deconstruction of arrays into tuples, and adding a Period to a
 * ZonedDateTime across Stockholm's spring clock change in 2019.
 */
using System;
using System.Linq;
using NodaTime;
using Xunit;
using ZALDAFEN.Services.Core.Tools.Extensions;

namespace Kiosk.Tests
{
    public class CoreToolsExtensionsTests
    {
        /// <summary>
        /// Traces: 85 is listed and also negated in the first filter, and the test still expects a
        /// match. In "84, !85, *" the star takes 86 but not the negated 85. Empty or null filters
        /// match nothing.
        /// </summary>
        [Theory]
        [InlineData("84, 85, !85, 89, 193", 85, true)]
        [InlineData("84, 85, !85, 89, 193", 86, false)]
        [InlineData("84, !85, *", 85, false)]
        [InlineData("84, !85, *", 86, true)]
        [InlineData("", 85, false)]
        [InlineData(null, 85, false)]
        public void A_fo_filter_lists_ids_and_a_star_takes_all_but_the_negated(string filter, int id, bool match)
        {
            Assert.Equal(match, id.IsFoFilterMatch(filter));
        }

        [Fact]
        public void A_fo_filter_with_a_word_in_it_is_rejected()
        {
            // A word in the list throws FormatException instead of being skipped.
            Assert.Throws<FormatException>(() => 5.IsFoFilterMatch("five, 5"));
        }

        private class Node
        {
            public string Name;
            public Node[] Children = new Node[0];
        }

        [Fact]
        public void A_tree_is_flattened_depth_first_from_the_last_item()
        {
            var tree = new[]
            {
                new Node { Name = "a", Children = new[] { new Node { Name = "a1" }, new Node { Name = "a2" } } },
                new Node { Name = "b", Children = new[] { new Node { Name = "b1" } } }
            };

            // Expected order: the last root comes first, each node comes before its children, and
            // the children are also taken last first.
            Assert.Equal(new[] { "b", "b1", "a", "a2", "a1" }, tree.FlattenRecursively(n => n.Children).Select(n => n.Name));
        }

        [Fact]
        public void A_sequence_deconstructs_only_into_as_many_parts_as_it_holds()
        {
            var (first, second) = new[] { 1, 2 };
            Assert.Equal((1, 2), (first, second));
            // Asking for three parts from a two-item array throws IndexOutOfRangeException.
            Assert.Throws<IndexOutOfRangeException>(() => { var (a, b, c) = new[] { 1, 2 }; });
        }

        [Fact]
        public void Adding_a_period_across_a_clock_change_keeps_the_local_time_where_it_exists()
        {
            var stockholm = DateTimeZoneProviders.Tzdb["Europe/Stockholm"];
            var start = new LocalDateTime(2019, 3, 30, 12, 0).InZoneStrictly(stockholm);

            // Adding one day keeps 12:00 local time even though 31 March is only 23 hours long in
            // Stockholm.
            Assert.Equal(new LocalDateTime(2019, 3, 31, 12, 0), start.Add(Period.FromDays(1)).LocalDateTime);
            // Hours act as elapsed time here: 23:00 at +01 plus 4 hours lands at 02:00 UTC, which
            // is 04:00 local at +02.
            Assert.Equal(new LocalDateTime(2019, 3, 31, 4, 0), new LocalDateTime(2019, 3, 30, 23, 0).InZoneStrictly(stockholm).Add(Period.FromHours(4)).LocalDateTime);
            // 02:30 on 31 March falls in the skipped hour, so the result moves forward by the gap
            // to 03:30.
            Assert.Equal(new LocalDateTime(2019, 3, 31, 3, 30), new LocalDateTime(2019, 3, 30, 2, 30).InZoneStrictly(stockholm).Add(Period.FromDays(1)).LocalDateTime);
        }
    }
}
