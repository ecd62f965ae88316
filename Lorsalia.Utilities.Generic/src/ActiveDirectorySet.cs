using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;

namespace Lorsalia.Utilities.Generic
{
    /// <summary>
    /// Hands out the helper that does the directory work ActiveDirectoryHelper's base methods
    /// leave to it.
    /// </summary>
    public static class ActiveDirectorySet
    {
        /// <summary>
        /// The helper works on the given context and leaves it open when disposed; its owner
        /// disposes it.
        /// </summary>
        public static ActiveDirectoryHelper GetHelper(PrincipalContext context)
        {
            return new Helper(context);
        }

        private class Helper : ActiveDirectoryHelper
        {
            /// <summary>
            /// ERROR_LOGON_FAILURE: "The user name or password is incorrect."
            /// </summary>
            private const int c_ErrorLogonFailure = 1326;
            private const string c_PasswordExpiryPropertyName = "msDS-UserPasswordExpiryTimeComputed";

            public Helper(PrincipalContext context)
                : base(context)
            {
            }

            /// <summary>
            /// With allowImplicitPrincipalName, "sam@dns.domain" that is no account's
            /// userPrincipalName still finds the domain account by its implicit principal name.
            /// </summary>
            public override UserPrincipal LookupUser(string userName, bool allowImplicitPrincipalName = false)
            {
                var up = base.LookupUser(userName, allowImplicitPrincipalName);
                int at = userName.IndexOf('@');
                if (up == null && allowImplicitPrincipalName && at > 0 && Context.ContextType == ContextType.Domain)
                {
                    up = UserPrincipal.FindByIdentity(Context, IdentityType.SamAccountName, userName.Substring(0, at));
                    if (up != null && !string.Equals(ActiveDirectoryEx.GetImplicitPrincipalName(up), userName.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        up.Dispose();
                        up = null;
                    }
                }
                return up;
            }

            protected override UserPrincipal GetUserPrincipal(string user, bool allowImplicitPrincipalName)
            {
                var up = LookupUser(user, allowImplicitPrincipalName);
                Debugging.AlwaysAssert(UtilityError.UserNotFound, up != null, user);
                return up;
            }

            /// <summary>
            /// Throws PasswordException when the password is wrong; on success the caller owns up.
            /// </summary>
            protected override List<ActiveDirectoryGroup> Authenticate(string user, string password, bool returnGroups,
                out UserPrincipal up, bool allowImplicitPrincipalName, TextWriter debugStream = null)
            {
                up = GetUserPrincipal(user, allowImplicitPrincipalName);
                try
                {
                    if (!ValidateCredentials(up, password, debugMode: debugStream != null, debugStream: debugStream))
                    {
                        throw new PasswordException(new Win32Exception(c_ErrorLogonFailure).Message);
                    }
                    return returnGroups ? GetGroups(up) : null;
                }
                catch
                {
                    up.Dispose();
                    up = null;
                    throw;
                }
            }

            protected override List<ActiveDirectoryGroup> Authenticate(string user, string password, bool returnGroups,
                out UserPrincipal upOut, bool allowImplicitPrincipalName,
                out DateTime passwordExpiration, TextWriter debugStream)
            {
                var groups = Authenticate(user, password, returnGroups, out upOut, allowImplicitPrincipalName, debugStream);
                passwordExpiration = GetPasswordExpiration(upOut);
                return groups;
            }

            public override void AuthenticateUser(string user, string password, bool allowImplicitPrincipalName = false)
            {
                UserPrincipal up;
                Authenticate(user, password, false, out up, allowImplicitPrincipalName);
                up.Dispose();
            }

            public override List<ActiveDirectoryGroup> AuthenticateUserAndGetGroups(string user, string password, bool allowImplicitPrincipalName)
            {
                UserPrincipal up;
                var groups = Authenticate(user, password, true, out up, allowImplicitPrincipalName);
                up.Dispose();
                return groups;
            }

            /// <summary>
            /// fastStateAndInfo leaves out the password expiration, which takes one more query.
            /// </summary>
            public override AuthenticationResult GetUserAuthenticationInformation(string user, string password, bool getGroupsToo,
                List<string> adAttributesOfInterest, bool allowImplicitPrincipalName, bool fastStateAndInfo, TextWriter debugStream = null)
            {
                var result = new AuthenticationResult();
                UserPrincipal up;
                if (fastStateAndInfo)
                {
                    result.Groups = Authenticate(user, password, getGroupsToo, out up, allowImplicitPrincipalName, debugStream);
                }
                else
                {
                    DateTime passwordExpiration;
                    result.Groups = Authenticate(user, password, getGroupsToo, out up, allowImplicitPrincipalName, out passwordExpiration, debugStream);
                    result.PasswordExpiration = passwordExpiration;
                }
                using (up)
                {
                    if (adAttributesOfInterest != null)
                    {
                        var entry = (DirectoryEntry)up.GetUnderlyingObject();
                        result.Attributes = new Dictionary<string, object[]>();
                        foreach (string attribute in adAttributesOfInterest)
                        {
                            result.Attributes[attribute] = entry.Properties[attribute].Cast<object>().ToArray();
                        }
                    }
                }
                return result;
            }

            /// <summary>
            /// Throws PasswordException when the old password is wrong or the new one breaks the
            /// password policy; the result holds the new password's expiration.
            /// </summary>
            public override AuthenticationResult ChangePassword(string user, string oldPassword, string newPassword)
            {
                using (var up = GetUserPrincipal(user, false))
                {
                    up.ChangePassword(oldPassword, newPassword);
                    return new AuthenticationResult() { PasswordExpiration = GetPasswordExpiration(up) };
                }
            }

            public override void ResetPasswordForUnitTesting(string user, string newPassword, bool expirePasswordNow)
            {
                using (var up = GetUserPrincipal(user, false))
                {
                    up.SetPassword(newPassword);
                    if (expirePasswordNow)
                    {
                        up.ExpirePasswordNow();
                    }
                }
            }

            public override List<ActiveDirectoryGroup> GetGroups(string userName)
            {
                using (var up = GetUserPrincipal(userName, false))
                    return GetGroups(up);
            }

            /// <summary>
            /// The groups the user is a direct member of, with the primary group.
            /// </summary>
            public override List<ActiveDirectoryGroup> GetGroups(UserPrincipal user)
            {
                using (var groups = user.GetGroups())
                    return groups.Select(g =>
                    {
                        using (g)
                            return new ActiveDirectoryGroup() { Name = g.Name, DistinguishedName = g.DistinguishedName };
                    }).ToList();
            }

            /// <summary>
            /// Runs the searcher from the context's own search root, which carries its server,
            /// container and credentials. A machine context has no LDAP root, so the search throws
            /// InvalidOperationException there.
            /// </summary>
            public override SearchResultCollection Search(DirectorySearcher searcher)
            {
                using (var queryFilter = new UserPrincipal(Context))
                using (var principalSearcher = new PrincipalSearcher(queryFilter))
                    searcher.SearchRoot = ((DirectorySearcher)principalSearcher.GetUnderlyingSearcher()).SearchRoot;
                return searcher.FindAll();
            }

            /// <summary>
            /// In UTC. A domain computes the expiration itself, fine-grained password policies
            /// included; a machine account's comes from the age and the maximum age of its password.
            /// </summary>
            private static DateTime GetPasswordExpiration(UserPrincipal up)
            {
                if (up.PasswordNeverExpires)
                {
                    return DateTime.MaxValue;
                }
                var entry = (DirectoryEntry)up.GetUnderlyingObject();
                if (up.ContextType == ContextType.Machine)
                {
                    // Seconds; a maximum of TIMEQ_FOREVER (-1) means passwords never expire.
                    entry.RefreshCache();
                    int maxAge = (int)entry.Properties["MaxPasswordAge"].Value;
                    return maxAge < 0 ? DateTime.MaxValue
                        : DateTime.UtcNow.AddSeconds(maxAge - (int)entry.Properties["PasswordAge"].Value);
                }
                using (var searcher = new DirectorySearcher(entry, "(objectClass=*)", new[] { c_PasswordExpiryPropertyName }, SearchScope.Base))
                {
                    // A FILETIME; Int64.MaxValue when the password never expires.
                    long expiry = (long)searcher.FindOne().Properties[c_PasswordExpiryPropertyName][0];
                    return expiry == long.MaxValue ? DateTime.MaxValue : DateTime.FromFileTimeUtc(expiry);
                }
            }

            protected override void Dispose(bool disposing)
            {
                // The context belongs to the caller.
                m_PrincipalContext = null;
                base.Dispose(disposing);
            }
        }
    }
}
