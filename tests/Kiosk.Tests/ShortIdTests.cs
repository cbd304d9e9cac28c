using System.Linq;
using Xunit;
using ZALDAFEN.Services.Core.Tools.Helpers;

namespace Kiosk.Tests
{
    public class ShortIdTests
    {
        [Fact]
        public void Short_ids_have_the_asked_length_and_characters_and_differ()
        {
            var ids = Enumerable.Range(0, 50).Select(_ => ShortId.Generate(12)).ToList();
            var letters = ShortId.Generate(200, useNumbers: false);
            var special = string.Concat(Enumerable.Range(0, 20).Select(_ => ShortId.Generate(50, useSpecial: true)));

            Assert.All(ids, id => Assert.Matches("^[A-Za-z0-9]{12}$", id));
            Assert.Equal(ids.Count, ids.Distinct().Count());
            Assert.Matches("^[A-Za-z]{200}$", letters);
            Assert.Matches("^[A-Za-z0-9_-]{1000}$", special);
            Assert.Contains(special, c => c == '-' || c == '_');
        }
    }
}
