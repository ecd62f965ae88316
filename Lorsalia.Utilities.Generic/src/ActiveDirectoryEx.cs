using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Text;

namespace Lorsalia.Utilities.Generic
{
    /// <summary>
    /// Login names of user principals and filter building on a DirectorySearcher.
    /// </summary>
    public static class ActiveDirectoryEx
    {
        /// <summary>
        /// The name to validate credentials with: the account's explicit principal name when it has
        /// one; else, when allowed, the implicit one that every domain account has
        /// (sAMAccountName@dns.domain); else the SAM account name, which the context's own domain
        /// or machine resolves.
        /// </summary>
        public static string GetStdLoginName(this UserPrincipal up, bool allowImplicitPrincipalName)
        {
            return up.UserPrincipalName.EmptyAsNull()
                ?? (allowImplicitPrincipalName && up.ContextType == ContextType.Domain
                    ? GetImplicitPrincipalName(up) : up.SamAccountName);
        }

        /// <summary>
        /// sAMAccountName@dns.domain, the DNS name being the DC= parts of the distinguished name;
        /// for example "CN=J Doe,OU=Staff,DC=corp,DC=example" with jdoe gives "jdoe@corp.example".
        /// </summary>
        internal static string GetImplicitPrincipalName(UserPrincipal up)
        {
            return up.SamAccountName + "@" + up.DistinguishedName.Split(',').Select(rdn => rdn.Trim())
                .Where(rdn => rdn.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                .Select(rdn => rdn.Substring(3)).ConcatenateToString(".");
        }

        /// <summary>
        /// ANDs "(propertyName op propertyValue)" into the searcher's Filter.
        /// </summary>
        public static void AddToFilter(this DirectorySearcher searcher, string propertyName, string propertyValue, string op)
        {
            searcher.AddToFilter(new ActiveDirectoryHelper.FilterItem() { PropertyName = propertyName, PropertyValue = propertyValue, Operator = op });
        }

        /// <summary>
        /// ANDs the item into the searcher's Filter: it replaces the match-all filter of a fresh
        /// searcher, joins the terms of a filter that is already an AND, or else makes an AND of
        /// the filter and the item.
        /// </summary>
        public static void AddToFilter(this DirectorySearcher searcher, ActiveDirectoryHelper.IFilterItem filterItem)
        {
            string filter = searcher.Filter;
            if (string.IsNullOrEmpty(filter) || filter == ActiveDirectoryHelper.c_NoFilter)
            {
                searcher.Filter = filterItem.ToString();
            }
            else if (filter.StartsWith(ActiveDirectoryHelper.AND_FilterItem.c_Operator, StringComparison.Ordinal))
            {
                // A filter is one parenthesized item, so the last ')' closes the AND.
                searcher.Filter = filter.Substring(0, filter.Length - ActiveDirectoryHelper.c_CloseBracket.Length)
                    + filterItem + ActiveDirectoryHelper.c_CloseBracket;
            }
            else
            {
                searcher.Filter = ActiveDirectoryHelper.AND_FilterItem.c_Operator + filter + filterItem + ActiveDirectoryHelper.c_CloseBracket;
            }
        }
    }

    /// <summary>
    /// A group that a user belongs to.
    /// </summary>
    public class ActiveDirectoryGroup
    {
        public string Name { get; set; }

        /// <summary>
        /// Null for a group of a machine's local store.
        /// </summary>
        public string DistinguishedName { get; set; }
    }

    /// <summary>
    /// What GetUserAuthenticationInformation and ChangePassword learn about an account.
    /// </summary>
    public class AuthenticationResult
    {
        /// <summary>
        /// The user's groups, or null when they were not asked for.
        /// </summary>
        public List<ActiveDirectoryGroup> Groups { get; set; }

        /// <summary>
        /// The values of each attribute asked for, by attribute name, or null when none were asked for.
        /// </summary>
        public Dictionary<string, object[]> Attributes { get; set; }

        /// <summary>
        /// When the password expires (UTC), DateTime.MaxValue when it never does, DateTime.MinValue
        /// when it was not worked out.
        /// </summary>
        public DateTime PasswordExpiration { get; set; }
    }

    public static class SearchExpresionUtilities
    {
        /// <summary>
        /// A user's search pattern, where '*' stands for any run of characters, as an LDAP filter
        /// value: each other character that the filter syntax reserves ('\', '(', ')' and NUL) is
        /// escaped as \hh (RFC 4515), so "o(k)*" gives "o\28k\29*".
        /// </summary>
        public static string ToActiveDirectoryLike(string likeValue)
        {
            var sb = new StringBuilder();
            foreach (char c in likeValue)
            {
                if (c == '\\' || c == '(' || c == ')' || c == '\0')
                {
                    sb.Append('\\').Append(((int)c).ToString("x2"));
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }
    }
}
