/*
 * Calls Data.User.List in process and checks its sorting, paging, filtering and counts against the
 * user table. The paged overload takes a sort column number, a direction, a 1-based start row and
 * a length, and it reports the total count and the filtered count through out parameters. The
 * string overload takes a sort expression and may run unpaged. A bad column number, a sort
 * expression with extra SQL, a missing length or a length over 1000 all throw
 * ArgumentOutOfRangeException.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;
using User = BelsaTix.Data.User;

namespace BelsaTix.Tests
{
    /// <summary>
    /// The paged query of Data.User.List, through the SQL stand-in, against the database.
    /// </summary>
    public class UserListTests
    {
        private static string[] Usernames(DataTable table) => table.Rows.Cast<DataRow>().Select(r => (string)r["Username"]).ToArray();

        [Fact]
        public void SortsByTheColumnNumberInEitherDirection()
        {
            // Column 1 sorts by username, since the ascending list equals its own ordinal sort;
            // with no filter, total and filtered are equal.
            string[] ascending = Usernames(User.List(1, true, 1, 1000, out int total, out int filtered));
            string[] descending = Usernames(User.List(1, false, 1, 1000, out _, out _));

            Assert.Equal(ascending.OrderBy(u => u, StringComparer.Ordinal), ascending);
            Assert.Equal(Enumerable.Reverse(ascending), descending);
            Assert.Equal(total, filtered);
            Assert.Equal(Db.Scalar<int>("SELECT COUNT(*) FROM \"user\""), total);
        }

        [Fact]
        public void PagesFromARowNumberForALength()
        {
            string[] all = Usernames(User.List(0, true, 1, 1000, out _, out _));
            // Start 2 is the second row, so a page of length 2 equals rows two and three of the
            // full list.
            string[] page = Usernames(User.List(0, true, 2, 2, out int total, out _));

            Assert.Equal(all.Skip(1).Take(2), page);
            Assert.True(total > 2);
        }

        [Fact]
        public void FiltersByUsernameAndByFreeTextAndCountsTheMatches()
        {
            // The username filter ignores case: the upper-case "ALFA.EXAMPLE" finds names ending
            // in @alfa.example.
            DataTable byName = User.List(2, true, 1, 1000, out int total, out int filtered, new User.FilterDefinition { Username = "ALFA.EXAMPLE" });
            Assert.Contains("usuario@alfa.example", Usernames(byName));
            Assert.All(Usernames(byName), u => Assert.EndsWith("@alfa.example", u));
            Assert.Equal(byName.Rows.Count, filtered);
            // total still counts every user, so it exceeds the filtered count.
            Assert.True(total > filtered);

            User.List(1, true, 1, 10, out _, out int none, new User.FilterDefinition { FreeText = "nadie-coincide" });
            Assert.Equal(0, none);
        }

        [Fact]
        public void ListsUnpagedByCompanyAndUsernameAsTheUsersPageAsks()
        {
            // This overload takes the ORDER BY list as written, with the query's table aliases,
            // and returns all company users without paging.
            DataTable table = User.List("C.Name,T.Username", true, new User.FilterDefinition());

            string[] rows = table.Rows.Cast<DataRow>().Select(r => r["CompanyName"] + "|" + r["Username"]).ToArray();
            // Comparing the joined company|username strings with their ordinal order confirms the
            // two-key sort.
            Assert.Equal(rows.OrderBy(r => r, StringComparer.Ordinal), rows);
            Assert.Contains("Alfa Seguros|usuario@alfa.example", rows);
            // Users with no CompanyId are left out.
            Assert.Equal(Db.Scalar<int>("SELECT COUNT(*) FROM \"user\" WHERE CompanyId IS NOT NULL"), table.Rows.Count);
        }

        [Fact]
        public void RejectsABadSortColumnPageOrLength()
        {
            Assert.Throws<ArgumentOutOfRangeException>(() => User.List(3, true, 1, 10, out _, out _));
            Assert.Throws<ArgumentOutOfRangeException>(() => User.List("Username; DELETE FROM Register", true, null, null, out _, out _));
            // A start given without a length is rejected, and 1001 is one more than the largest
            // length allowed, 1000.
            Assert.Throws<ArgumentOutOfRangeException>(() => User.List(1, true, 1, null, out _, out _));
            Assert.Throws<ArgumentOutOfRangeException>(() => User.List(1, true, 1, 1001, out _, out _));
        }
    }
}
