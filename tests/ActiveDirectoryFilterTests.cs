using Lorsalia.Utilities.Generic;
using Xunit;

namespace IxleTo.Tests
{
    /// <summary>
    /// ActiveDirectoryHelper itself holds a PrincipalContext, and Mono has no
    /// System.DirectoryServices.AccountManagement, so only its filter classes load here.
    /// </summary>
    public class ActiveDirectoryFilterTests
    {
        [Fact]
        public void FilterItemsNestIntoOneLdapFilter()
        {
            // The shape ActiveDirectoryHelper.Search gives a users search with a like value.
            string like = SearchExpresionUtilities.ToActiveDirectoryLike("o(k)*");
            var filter = new ActiveDirectoryHelper.AND_FilterItem()
            {
                FilterItems = new ActiveDirectoryHelper.IFilterItem[]
                {
                    new ActiveDirectoryHelper.NOT_FilterItem()
                    {
                        FilterItem = new ActiveDirectoryHelper.FilterItem() { PropertyName = "objectClass", PropertyValue = "computer" }
                    },
                    new ActiveDirectoryHelper.FilterItem() { PropertyName = "objectClass", PropertyValue = "user" },
                    new ActiveDirectoryHelper.OR_FilterItem()
                    {
                        FilterItems = new[]
                        {
                            new ActiveDirectoryHelper.FilterItem() { PropertyName = "sAMAccountName", PropertyValue = like },
                            new ActiveDirectoryHelper.FilterItem() { PropertyName = "cn", PropertyValue = like }
                        }
                    },
                    new ActiveDirectoryHelper.FilterItem() { PropertyName = "whenCreated", PropertyValue = "20240101000000.0Z", Operator = ">=" }
                }
            };
            // Each item is wrapped in parentheses, with & for AND, | for OR and ! for NOT.
            // Operator replaces the default "=". The like value keeps * as the wildcard but
            // escapes ( and ) as \28 and \29.
            Assert.Equal(@"(&(!(objectClass=computer))(objectClass=user)(|(sAMAccountName=o\28k\29*)(cn=o\28k\29*))(whenCreated>=20240101000000.0Z))",
                filter.ToString());
        }

        /// <summary>
        /// Only * passes through unescaped. A backslash becomes \5c and NUL becomes \00, so
        /// "corp\jdoe*" gives "corp\5cjdoe*".
        /// </summary>
        [Theory]
        [InlineData("jdoe", "jdoe")]
        [InlineData("j*d*", "j*d*")]
        [InlineData("o(k)", @"o\28k\29")]
        [InlineData(@"corp\jdoe*", @"corp\5cjdoe*")]
        [InlineData("a\0b", @"a\00b")]
        public void LikeValuesKeepTheWildcardAndEscapeTheRest(string pattern, string ldapValue)
        {
            Assert.Equal(ldapValue, SearchExpresionUtilities.ToActiveDirectoryLike(pattern));
        }
    }
}
