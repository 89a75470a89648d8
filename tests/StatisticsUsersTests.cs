/*
 * Checks that Statistics.GetUsers matches display-name prefixes, returns entries keyed by mail
 * address, and treats filter characters literally.
 */
using System.Collections.Generic;
using System.Linq;
using LorlaRel.Library;
using Xunit;

namespace LorlaRel.Tests
{
    /// <summary>The user look-up against the directory stand-in (stubs/ActiveDirectory).</summary>
    public class StatisticsUsersTests
    {
        static string[] Users(string prefix)
        {
            // Each pair becomes "key value" and the list is sorted, so the assertions do not
            // depend on the order GetUsers returns.
            return Statistics.GetUsers(prefix).Cast<KeyValuePair<string, string>>()
                .Select(user => user.Key + " " + user.Value).OrderBy(user => user).ToArray();
        }

        [Fact]
        public void FindsPersonsWithMailByDisplayNamePrefix()
        {
            Assert.Equal(new[] { "anders.lind@lorlarel.test Anders Lind", "anna.berg@lorlarel.test Anna Berg" }, Users("An"));
            Assert.Empty(Users("Zz"));
        }

        [Fact]
        public void MatchesFilterCharactersLiterally()
        {
            // An empty result shows that the asterisk is not taken as a wildcard.
            Assert.Empty(Users("*"));
            Assert.Equal(new[] { "bo.ek@lorlarel.test Bo (Admin) Ek" }, Users("Bo (A"));
        }
    }
}
