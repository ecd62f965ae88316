using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.DirectoryServices;
using System.Text.RegularExpressions;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.ActiveDirectory;
using System.Collections;

namespace Lorsalia.Utilities.Generic
{
    public class ActiveDirectoryHelper : IDisposable
    {
        /// <summary>
        /// Holds the Filter of a freshly constructed DirectorySearcher, as a baseline for "no
        /// filter set". It is computed once during type initialization.
        /// </summary>
        public static readonly string c_NoFilter = ActiveDirectoryHelper.GetDirectorySearcherFilter();
        #region Helpers
        public static bool VerifyUserExistence(string user, string domain = null)
        {
            try
            {
                // A bare "user" yields a null domain. A Domain context with a null name binds to
                // the domain of the current computer.
                domain = domain ?? GetDomainName(user);
                using ( var context = new PrincipalContext(ContextType.Domain, domain) )
                using ( var helper = ActiveDirectorySet.GetHelper(context) )
                    return helper.LookupUser(user) != null;
            }
            catch
            {
                // Any failure, including an unreachable domain or a bad name, returns false. So
                // false does not tell "no such user" apart from "lookup failed".
                return false;
            }
        }

        public static string GetUPN(string user, string domain = null)
        {
            try
            {
                domain = domain ?? GetDomainName(user);
                using ( var context = new PrincipalContext(ContextType.Domain, domain) )
                using ( var helper = ActiveDirectorySet.GetHelper(context) )
                {
                    var userPrincipal = helper.LookupUser(user);
                    return userPrincipal != null ? userPrincipal.UserPrincipalName : null;
                }
            }
            catch
            {
                // A null result covers both "not found" and any exception.
                return null;
            }
        }

        public static string GetUsername(string user, string domain = null)
        {
            try
            {
                domain = domain ?? GetDomainName(user);
                using ( var context = new PrincipalContext(ContextType.Domain, domain) )
                using ( var helper = ActiveDirectorySet.GetHelper(context) )
                {
                    var userPrincipal = helper.LookupUser(user);
                    return userPrincipal != null ? userPrincipal.Name : null;
                }
            }
            catch
            {
                return null;
            }
        }

        public static bool VerifyGroupExistence(string groupName, string domainName)
        {
            try
            {
                using ( var context = new PrincipalContext(ContextType.Domain, domainName) )
                using ( var helper = ActiveDirectorySet.GetHelper(context) )
                    return helper.LookupGroup(groupName) != null;
            }
            catch
            {
                return false;
            }
        }

        public static Exception VerifyUserCredentialsEx(string user, string password, bool allowImplicitPrincipalName)
        {
            try
            {
                // The domain always comes from the user string. A bare name gives a null domain,
                // which means the current computer's domain.
                using ( var context = new PrincipalContext(ContextType.Domain, GetDomainName(user)) )
                using ( var helper = ActiveDirectorySet.GetHelper(context) )
                    helper.AuthenticateUser(user, password, allowImplicitPrincipalName);
                // A null result means success. Otherwise the caught exception is returned instead
                // of thrown, so the caller can inspect the cause.
                return null;
            }
            catch ( Exception ex )
            {
                return ex;
            }
        }

        public static bool VerifyUserCredentials(string user, string password, bool allowImplicitPrincipalName = false)
        {
            return VerifyUserCredentialsEx(user, password, allowImplicitPrincipalName) == null;
        }
        #endregion
        #region Properties
        protected PrincipalContext m_PrincipalContext;
        public PrincipalContext Context { get { return m_PrincipalContext; } }
        public string Container { get; private set; }
        public string Name { get; private set; }
        #endregion
        #region User Public Helpers
        //"C:/domain/user-name"
        //"domain/user-name"
        //"C:/user-name"
        //"user-name"
        static public string GetUserName(string domainQualifiedUserName)
        {
            DebuggingNoTranslate.AlwaysAssert(!string.IsNullOrWhiteSpace(domainQualifiedUserName));
            int slen;
            if ( (slen = domainQualifiedUserName.IndexOf('\\')) > 0 )
            {
                return domainQualifiedUserName.Substring(slen + 1).Trim();//remove "C://"
            }
            else if ( (slen = domainQualifiedUserName.IndexOf('@')) >= 0 )
            {
                return domainQualifiedUserName.Substring(0, slen).Trim();//remove "@domain"
            }
            return domainQualifiedUserName.Trim();//nothing to remove
        }

        //Returns false if dnsDomainName or netBiosDomainName is not specified
        static public bool GetDomainName(string domainQualifiedUserName, out string netBiosDomainName, out string dnsDomainName)
        {
            DebuggingNoTranslate.AlwaysAssert(!string.IsNullOrWhiteSpace(domainQualifiedUserName));
            netBiosDomainName = null;
            dnsDomainName = null;
            int slen;
            // At most one of the two outputs is set, trimmed and lower-cased. For example,
            // "CORP\jdoe" sets netBiosDomainName to "corp" and leaves dnsDomainName null.
            if ( (slen = domainQualifiedUserName.IndexOf('\\')) > 0 )
            {
                netBiosDomainName = domainQualifiedUserName.Substring(0, slen).Trim().ToLower();
            }
            else if ( (slen = domainQualifiedUserName.IndexOf('@')) >= 0 )
            {
                dnsDomainName = domainQualifiedUserName.Substring(slen + 1).Trim().ToLower();
            }
            else return false;
            return true;
        }

        public static ContextType SplitUserName(string userName, out string samAccountName, out string netBiosDomainOrMachineName,
            out string principalName, out string dnsDomainName)
        {
            userName = userName.Trim();
            DebuggingNoTranslate.AlwaysAssert(!string.IsNullOrWhiteSpace(userName));
            samAccountName = null;
            netBiosDomainOrMachineName = null;
            principalName = null;
            dnsDomainName = null;
            ContextType ct;
            int slen;
            if ( (slen = userName.IndexOf('\\')) >= 0 )
            {
                netBiosDomainOrMachineName = userName.Substring(0, slen).ToLower();
                // The SAM part keeps its original case, while the prefix is lower-cased for
                // comparison.
                samAccountName = userName.Substring(slen + 1);
                if ( netBiosDomainOrMachineName == "" )
                {
                    netBiosDomainOrMachineName = Environment.MachineName.ToLower();
                    ct = ContextType.Machine;
                }
                else if ( netBiosDomainOrMachineName == Environment.MachineName.ToLower() || IsMachine(netBiosDomainOrMachineName) )
                {
                    // The prefix is treated as a machine when it equals the local machine name or
                    // does not resolve as a domain. The local-name test runs first, so the network
                    // lookup in IsMachine is skipped for the local machine.
                    ct = ContextType.Machine;
                }
                else
                {
                    ct = ContextType.Domain;
                }
            }
            else if ( (slen = userName.IndexOf('@')) >= 0 )//principalName implies AD, not Machine
            {
                // The whole input is kept as the principal name, and samAccountName stays null.
                // Only the DNS domain part is lower-cased.
                principalName = userName;
                dnsDomainName = userName.Substring(slen + 1).ToLower();
                ct = ContextType.Domain;
            }
            else
            {
                samAccountName = userName;
                netBiosDomainOrMachineName = Environment.MachineName.ToLower();
                ct = ContextType.Machine;
            }
            return ct;
        }

        public static bool IsMachine(string name)
        {
            // This is the negation of IsDomain. Any name that cannot be resolved as a domain
            // counts as a machine, including a domain that is down or unreachable at the moment.
            return !IsDomain(name);
        }

        public static bool IsDomain(string name)
        {
            try
            {
                // Only the success of the lookup matters, so the Domain object is disposed at
                // once. Any exception, whether not found, unreachable or access denied, gives
                // false.
                using ( var domain = Domain.GetDomain(new DirectoryContext(DirectoryContextType.Domain, name)) ) { }
            }
            catch
            {
                return false;
            }
            return true;
        }

        public static string GetDomainName(string domainQualifiedUserName)
        {
            DebuggingNoTranslate.AlwaysAssert(!string.IsNullOrWhiteSpace(domainQualifiedUserName));
            int slen;
            if ( (slen = domainQualifiedUserName.IndexOf('\\')) > 0 )
            {
                return domainQualifiedUserName.Substring(0, slen).Trim().ToLower();
            }
            else if ( (slen = domainQualifiedUserName.IndexOf('@')) >= 0 )
            {
                return domainQualifiedUserName.Substring(slen + 1).Trim().ToLower();
            }
            // A bare name has no domain part, so callers get null and must handle it.
            return null;
        }
        #endregion
        #region Constructors
        public string CanonicalName(UserPrincipal up)
        {
            // Apostrophes are stripped and the Guid is appended to keep the result unique. For
            // example, "o'neil" becomes "oneil_" followed by the Guid.
            return up.SamAccountName.Replace("'", "") + "_" + up.Guid.ToString();
        }

        /// <param name="contextType">
        /// Machine Context:
        /// Pass in (use) member server, domain controller or workstation name.
        /// Target System:
        /// Member Server, Domain Controller or Workstation.
        /// This will be the section of users and groups defined locally on the machines. 
        /// For a domain context to perform any user or group functions, 
        /// the account it is running under must have local administrative control over the machine. 
        /// 
        /// Domain Context:
        /// Pass in domain name.
        /// Target System: A Domain. Authentication for all member servers and workstations 
        /// on a given Domain. Active Directory users and groups stores childern of the domain defined.
        /// </param>
        /// <param name="container">
        /// The sub-container of a Domain, a subset of Active Directory Users and Group.
        /// 
        /// Valid only for Domain Context.
        /// </param>
        public ActiveDirectoryHelper(
                string name,
                string container = null,
                string userName = null,
                string password = null,
                ContextType contextType = ContextType.Domain,
                ContextOptions contextOptions = ContextOptions.Negotiate)
        {
            // A machine name that refers to this host is replaced with null, so PrincipalContext
            // binds to the local machine store. Name is then null as well.
            if ( contextType == ContextType.Machine && name != null
                    && NetworkUtilities2.IsLocalHost(name, true) )
                name = null;
            // Interlocked gives each instance a distinct number even when helpers are constructed
            // on several threads.
            m_HelperNumber = Interlocked.Increment(ref s_HelperCount);
            Container = container;
            Name = name;
            if ( container == null && userName == null )
            {
                m_PrincipalContext = new PrincipalContext(contextType, name);
            }
            else if ( container != null && userName == null )
            {
                m_PrincipalContext = new PrincipalContext(contextType, name, container);
            }
            else
            {
                // This branch is also taken when userName is given without a container. It passes
                // a null container. The password is used only on this branch.
                m_PrincipalContext = new PrincipalContext(contextType, name, container, userName, password);
            }
        }

        /// <summary>
        /// For the helpers of ActiveDirectorySet: works on a context that the caller owns.
        /// </summary>
        protected ActiveDirectoryHelper(PrincipalContext context)
        {
            m_HelperNumber = Interlocked.Increment(ref s_HelperCount);
            Container = context.Container;
            Name = context.Name;
            m_PrincipalContext = context;
        }

        private static int s_HelperCount;
        private int m_HelperNumber;
        #endregion
        #region User Public Methods
        //
        // Methods on the class:
        //      Methods that accept a SamAccountName explictly or implicitly
        //      in the name/ID are case sensitive, meaning they must exactly match
        //       the case that exists on the domain.
        public List<UserPrincipal> FindAllUsers()
        {
            using ( var up = new UserPrincipal(m_PrincipalContext) )
            using ( var pps = new PrincipalSearcher(up) )
            using ( var results = pps.FindAll() )
                return results.Cast<UserPrincipal>().ToList();
        }

        //System.DirectoryServices.AccountManagement.PrincipalOperationException: Operations across forest boundaries are not allowed.

        //System.DirectoryServices.AccountManagement.PrincipalOperationException: The server does not support the requested critical extension.
        //  -at System.DirectoryServices.Protocols.LdapSessionOptions.set_Referral(Int32 value)
        //  -at System.DirectoryServices.AccountManagement.UserPrincipal.FindByIdentityWithType(PrincipalContext context, Type principalType,
        //          String identityValue, DateTime refDate)

        //System.DirectoryServices.AccountManagement.PasswordException: The user name or password is incorrect.

        // userName can be "user", or "domain\user" or "user@domain" or a user principal name
        public virtual UserPrincipal LookupUser(string userName, bool allowImplicitPrincipalName = false)
        {
            // FindByIdentity returns null when nothing matches. It throws MultipleMatchesException
            // when the identity matches more than one principal.
            return UserPrincipal.FindByIdentity(m_PrincipalContext, userName);
        }

        public bool DeleteUser(string userName, bool throwIfNotFound = true)
        {
            using ( UserPrincipal up = UserPrincipal.FindByIdentity(m_PrincipalContext, userName) )
                if ( up == null )
                {
                    // The assertion's condition fails only when throwIfNotFound is true. Otherwise
                    // a missing user just returns false.
                    Debugging.AlwaysAssert(UtilityError.UserNotFound, !throwIfNotFound, userName);
                    return false;
                }
                else up.Delete();
            return true;
        }
        
        // This will return the first Directory that has that user
        //
        // May also throw PrincipalOperationException -- see authenticateUser
        //
        public List<string> GetGroupNames(string user)
        {
            return GetGroups(user).Select(g => g.Name).ToList();
        }

        public List<string> GetGroupNames(UserPrincipal user)
        {
            return GetGroups(user).Select(g => g.Name).ToList();
        }

        // This will return the first Directory that has that user (we know nothing about forest/domain enumeration)
        // May also throw PrincipalOperationException -- see authenticateUser
        public bool IsMemberOf(string user, string groupName)
        {
            // Group names are compared exactly, so the match is case-sensitive and uses Name, not
            // the distinguished name.
            return GetGroupNames(user).Contains(groupName);
        }

        public bool IsMemberOf(UserPrincipal user, string groupName)
        {
            return GetGroupNames(user).Contains(groupName);
        }

        // By default the administrators group is NT AUTHORITY\SYSTEM
        //
        // "The user to which you add or remove members does not have to be a member of a domain and an Active Directory account."
        // UserPrincipal.Context is a PrincipalContext, which has no methods that lets you Connect to a particular directory server,
        // similarly GroupPrincipal.
        //
        // This also means that the username and password specified here is simply not used and machine context will use
        // a Authentication Type that matches the target machine
        // 
        // http://msdn.microsoft.com/en-us/library/system.directoryservices.protocols.authenticationtypes.aspx        
        // AllowFastBind = Ensures that authentication takes place using a rapid bind operation, known as a fast bind, 
        //                  to the directory service. Fast bind does not set the default authentication type to trusted sockets
        //                  layer (TSL) encryption. The Secure Sockets Layer (SSL) encryption type must be specified
        //                  if you want to encrypt the connection. For more information, see AuthTypes and SSL in the .NET Framework Developer's Guide.
        // Anonymous       = No authentication is performed.
        // Delegation      = Enables client credentials to be delegated. This option is supported by the ADSI and LDAP.
        //                          When using this flag, use it with NTLM or Negotiate.
        // Encryption      = Specifies that the data should be encrypted.
        // FastBind        = Ensures that authentication is performed by using a fast bind operation.
        // None            = Authentication semantics should be those of ADsOpenObject.
        // Ntlm            = Causes the connection to be authenticated by using Windows NT LAN Manager(NTLM) authentication.
        // Sealing         = Specifies that the data should be encrypted and verifies the integrity of the data by
        //                         generating checksums.
        // Secure          = Use secure authentication.
        // SecureSocketsLayer = Use Secure Sockets Layer (SSL) authentication.
        // ServerBind      = Tells ADSI to automatically reference the default namespace of the server.
        // Sign            = Specifies that the data is to be signed, verifying that the data is not modified during transit.
        //                         Signing increases the strength of authentication but decreases the performance of data
        //                         exchange because ADSI must sign and verify the packets.
        // Signing         = Verifies data integrity by using 128-bit encryption.
        // Simple          = Causes the connection to be authenticated by simple authentication.
        // Wysafe          = Causes the connection to be authenticated by using Microsoft Digest authentication.
        //
        public bool IsLocalAdministrator(UserPrincipal up)
        {
            DebuggingNoTranslate.AlwaysAssert(m_PrincipalContext.ContextType == ContextType.Machine);
            // Only the direct members of Administrators are enumerated. A user who gets admin
            // rights only through a nested group is not found here. A match needs equal Guid,
            // SamAccountName and ContextType, and then the same server or domain.
            using ( GroupPrincipal administrators = this.LookupGroup(c_LocalAdministratorsGroupName) )
            foreach ( Principal p in administrators.Members )
            using ( p )
            {
                if ( p.Guid == up.Guid && p.SamAccountName == up.SamAccountName && p.Context.ContextType == up.Context.ContextType )
                {
                    if ( p.Context.ContextType == ContextType.Machine )
                    {
                        // For machine principals the connected server identifies the store,
                        // compared without regard to case.
                        if ( p.Context.ConnectedServer.ToLower() == up.Context.ConnectedServer.ToLower() )
                            return true;
                    }
                    else
                    {
                        if ( p.Context.Name.ToLower() == up.Context.Name.ToLower() )
                            return true;
                        // The two contexts can name the same domain in different forms, such as a
                        // NetBIOS name on one side and a DNS name on the other. So each name is
                        // resolved through Domain.GetDomain and the resolved names are compared.
                        // This contacts both domains, and it can throw if either one is
                        // unreachable.
                        using ( Domain p_domain = Domain.GetDomain(new DirectoryContext(
                                DirectoryContextType.Domain,
                                p.Context.Name.ToLower())) )
                        using ( Domain up_domain = Domain.GetDomain(new DirectoryContext(
                            DirectoryContextType.Domain,
                            up.Context.Name.ToLower())) )
                            if ( p_domain.Name == up_domain.Name )
                                return true;
                    }
                }
            }
            return false;
        }

        // "user@domain.example" or @"DOMAIN\user"
        // If userName contains only the samAccountName itself, we have no idea if this user
        // resides on a machine or a domain of that name, and no idea about the credentials.
        public static void AuthenticateUser(string userName, string password,
            out string samAccountName, out string netBiosDomainOrMachineName,
            out string principalName, out string dnsDomainName, out ContextType contextType,
            bool allowImplicitPrincipalName)
        {
            DebuggingNoTranslate.AlwaysAssert(!userName.IsNullOrWhiteSpace());
            DebuggingNoTranslate.AlwaysAssert(password != null);
            contextType = SplitUserName(userName, out samAccountName, out netBiosDomainOrMachineName,
                out principalName, out dnsDomainName);
            using ( var helper = new ActiveDirectoryHelper(
                                    netBiosDomainOrMachineName ?? dnsDomainName,
                                    null, null, null, contextType) )
            {
                UserPrincipal up;
                // A UPN is used as given. Otherwise the lower-cased prefix and the SAM name are
                // rejoined as "prefix\sam".
                string loginName = principalName ?? netBiosDomainOrMachineName + "\\" + samAccountName;
                var ad = ActiveDirectorySet.GetHelper(helper.m_PrincipalContext);
                try
                { 
                    ad.Authenticate(loginName, password, returnGroups: false, up: out up,
                                            allowImplicitPrincipalName: allowImplicitPrincipalName);
                }
                finally
                {
                    // The inner helper is disposed even when authentication throws. The outer
                    // helper is disposed by the using block.
                    if ( ad != null )
                        ad.Dispose();
                }
                //  PasswordException: The cause of the failure was ultimately due to the specific username/password combination.
                //  SystemIndexOutOfRangeException: This exception is thrown whenever the user name representation
                //  (either SAM Account Name or principal name)is malformatted,
                //  despite whether or not the context type is Domain or Machine.
                //  PrincipalServerDownException: Attempting to AuthenticateUser with a malformed principal name and a bad password
                //  causes this exception, which strongly suggests our authentication code is serverless and does not
                //  call ValidateCredentials(string userName, string password, ContextOptions options)
                //  The principal name is based on fetching data from the directory server even when
                //  this version of ValidateCredentials is used, so it is flawed and can never work.
                //  --Use ValidateCredentials(string userName, string password) instead--
            }
        }

        protected virtual List<ActiveDirectoryGroup> Authenticate(string user, string password, bool returnGroups,
            out UserPrincipal up, bool allowImplicitPrincipalName, TextWriter debugStream = null)
        {
            up = null;
            // The base versions only report that the helper from ActiveDirectorySet must be used.
            // They return null with the out values reset.
            Debugging.AlwaysAssert(UtilityError.TheHelperProvidedByTheActivedirectorysetMustBeUsed, false);
            return null;
        }

        protected virtual List<ActiveDirectoryGroup> Authenticate(string user, string password, bool returnGroups,
            out UserPrincipal upOut, bool allowImplicitPrincipalName,
            out DateTime passwordExpiration, TextWriter debugStream)
        {
            upOut = null;
            passwordExpiration = DateTime.MinValue;
            Debugging.AlwaysAssert(UtilityError.TheHelperProvidedByTheActivedirectorysetMustBeUsed, false);
            return null;
        }

        public virtual List<ActiveDirectoryGroup> GetGroups(string userName)
        {
            // It is at this point where zone forest/domain enumeration (aka zone autodetection) would
            // be extremely useful, as most near the top of an unknown organization structure will
            // probably have the user in question form the AD.  but the only way to try to find out would
            // be to try the entire chain , while spitting out a lot of meaningless error messages
            using ( var ad = ActiveDirectorySet.GetHelper(m_PrincipalContext) )
                return ad.GetGroups(userName);
        }

        public virtual List<ActiveDirectoryGroup> GetGroups(UserPrincipal user)
        {
            Debugging.AlwaysAssert(UtilityError.TheHelperProvidedByTheActivedirectorysetMustBeUsed, false);
            return null;
        }
        #endregion
        #region Group Public Methods
        public List<string> GetGroupDistinguishedNames(string userName)
        {
            return GetGroups(userName).Select(g => g.DistinguishedName).ToList();
        }

        public List<string> GetGroupDistinguishedNames(UserPrincipal user)
        {
            return GetGroups(user).Select(g => g.DistinguishedName).ToList();
        }
        #endregion
        #region Public Management Methods
        public UserPrincipal CreateAccount(
            string userName,
            string password,
            string name = null,
            string givenName = null,
            string surname = null,
            string principalName = null,
            string displayName = null,
            bool enabled = true
            )
        {
            // On success the caller owns the returned principal and must dispose it. On failure
            // the unsaved principal is disposed here and the exception is rethrown.
            var acct = new UserPrincipal(m_PrincipalContext);
            try
            {
                acct.SamAccountName = userName;
                acct.SetPassword(password);
                acct.Enabled = enabled;
                // Every account created here gets a password that never expires, whatever the
                // caller passes.
                acct.PasswordNeverExpires = true;
                // Null or empty optional values leave the attribute unset rather than clearing it.
                if ( !string.IsNullOrEmpty(name) ) acct.Name = name;
                if ( !string.IsNullOrEmpty(givenName) ) acct.GivenName = givenName;
                if ( !string.IsNullOrEmpty(surname) ) acct.Surname = surname;
                if ( !string.IsNullOrEmpty(displayName) ) acct.DisplayName = displayName;
                if ( !string.IsNullOrEmpty(principalName) ) acct.UserPrincipalName = principalName;
                acct.Save();
                return acct;
            }
            catch
            {
                acct.Dispose();
                throw;
            }
        }

        public GroupPrincipal CreateGroup(string groupName, string description,
            GroupScope groupScope, bool securityGroup)
        {
            // The group is named at construction. As with CreateAccount, the caller owns the
            // returned principal.
            var group = new GroupPrincipal(m_PrincipalContext, groupName);
            try
            {
                group.Description = description;
                group.GroupScope = groupScope;
                group.IsSecurityGroup = securityGroup;
                group.Save();
                return group;
            }
            catch
            {
                group.Dispose();
                throw;
            }
        }

        public GroupPrincipal LookupGroup(string groupName)
        {
            return GroupPrincipal.FindByIdentity(m_PrincipalContext, groupName);
        }

        public bool DeleteGroup(string groupName, bool throwIfNotFound = true)
        {
            using ( GroupPrincipal group = LookupGroup(groupName) )
                if ( group == null )
                {
                    Debugging.AlwaysAssert(UtilityError.GroupNotFound, !throwIfNotFound, groupName);
                    return false;
                }
                else group.Delete();
            return true;
        }

        public void AddGroupsToUser(string user, string[] groups)
        {
            // Each group is saved on its own. A failure partway through leaves the earlier groups
            // already changed.
            using ( UserPrincipal acct = LookupUser(user) )
            foreach ( GroupPrincipal g in groups.Select(g => LookupGroup(g)) )
            using ( g )
            {
                g.Members.Add(acct);
                g.Save();
            }
        }

        public void RemoveGroupsFromUser(string user, string[] groups)
        {
            using ( UserPrincipal acct = LookupUser(user) )
            foreach ( GroupPrincipal g in groups.Select(g => LookupGroup(g)) )
            using ( g )
            {
                g.Members.Remove(acct);
                g.Save();
            }
        }

        public void AddUserToLocalGroup(string user, string group)
        {

            Debugging.AlwaysAssert(UtilityError.NotYetImplemented, false);
        }

        public void RemoveUserFromLocalGroup(string user, string group)
        {
            Debugging.AlwaysAssert(UtilityError.NotYetImplemented, false);
        }
        #endregion
        #region User/Group/LocalGroup Management
        protected virtual UserPrincipal GetUserPrincipal(string user, bool allowImplicitPrincipalName)
        {
            using ( ActiveDirectoryHelper ad = ActiveDirectorySet.GetHelper(m_PrincipalContext) )
                return ad.GetUserPrincipal(user, allowImplicitPrincipalName);
        }

        public bool ValidateCredentials(string user, string password, bool allowImplicitPrincipalName = false,
            ContextOptions contextOptions = ContextOptions.Negotiate, bool debugMode = false, TextWriter debugStream = null)
        {
            DebuggingNoTranslate.AlwaysAssert(user != null);
            string effectiveUser = user;
            // A name containing '@' is passed through as a principal name. Any other name is first
            // resolved to a principal to build the login name. That lookup happens outside the
            // try, so its failures are not logged here.
            if ( !effectiveUser.Contains("@") )
                using ( UserPrincipal up = GetUserPrincipal(user, allowImplicitPrincipalName) )
                    effectiveUser = ActiveDirectoryEx.GetStdLoginName(up, allowImplicitPrincipalName);

            try
            {
                using ( Timed.Block("ValidateCredentials") )
                {
                    // Machine contexts always use the two-argument overload, so contextOptions
                    // applies only to domain contexts.
                    bool res = m_PrincipalContext.ContextType == ContextType.Machine ? m_PrincipalContext.ValidateCredentials(effectiveUser, password)
                        : m_PrincipalContext.ValidateCredentials(effectiveUser, password, contextOptions);
                    AdDebugMessage(debugMode, debugStream ?? Console.Out, "ValidateCredentials {0} {1} => {2}", effectiveUser, m_PrincipalContext.ContextType, res);
                    return res;
                }
            }
            catch ( Exception ex )
            {
                AdDebugMessage(debugMode, debugStream ?? Console.Out, "ValidateCredentials exception {0} {1} => {2}", effectiveUser, m_PrincipalContext.ContextType, ex.Message);
                // The exception is logged and then rethrown unchanged, so callers still see the
                // original failure.
                throw;
            }
        }

        public bool ValidateCredentials(UserPrincipal user, string password,
                ContextOptions contextOptions = ContextOptions.Negotiate, bool debugMode = false, TextWriter debugStream = null)
        {
            try
            {
                using ( Timed.Block("ValidateCredentialsUP") )
                {
                    string effectiveUser;
                    // With Negotiate the SAM account name is preferred, falling back to the UPN
                    // when it is empty. With any other option only the UPN is sent. The log line
                    // always shows the UPN, whichever name was used.
                    if ( contextOptions == ContextOptions.Negotiate )
                        effectiveUser = user.SamAccountName.EmptyAsNull() ?? user.UserPrincipalName;
                    else
                        effectiveUser = user.UserPrincipalName;
                    bool res = m_PrincipalContext.ContextType == ContextType.Machine ? m_PrincipalContext.ValidateCredentials(effectiveUser, password)
                        : m_PrincipalContext.ValidateCredentials(effectiveUser, password, contextOptions);
                    AdDebugMessage(debugMode, debugStream ?? Console.Out, "ValidateCredentialsUP {0} {1} => {2}", user.UserPrincipalName, m_PrincipalContext.ContextType, res);
                    return res;
                }
            }
            catch ( Exception ex )
            {
                AdDebugMessage(debugMode, debugStream ?? Console.Out, "ValidateCredentialsUP exception {0} {1} => {2}", user.UserPrincipalName, m_PrincipalContext.ContextType, ex.Message);
                throw;
            }
        }

        internal static void AdDebugMessage(bool enabled, TextWriter debugDestination, string format, params object[] args)
        {
            DebuggingNoTranslate.DebugMessage(enabled, debugDestination, "ActiveDirectory: ", format, args);
        }

        public virtual void AuthenticateUser(string user, string password, bool allowImplicitPrincipalName = false)
        {
            using ( ActiveDirectoryHelper ad = ActiveDirectorySet.GetHelper(m_PrincipalContext) )
                ad.AuthenticateUser(user, password, allowImplicitPrincipalName);
        }

        public virtual AuthenticationResult ChangePassword(string user, string oldPassword, string newPassword)
        {
            Debugging.AlwaysAssert(UtilityError.TheHelperProvidedByTheActivedirectorysetMustBeUsed, false);
            return null;
        }

        public virtual void ResetPasswordForUnitTesting(string user, string newPassword, bool expirePasswordNow)
        {
            Debugging.AlwaysAssert(UtilityError.TheHelperProvidedByTheActivedirectorysetMustBeUsed, false);
        }

        //For Unit Test only, Help release a created UserPrincipal
        public virtual List<ActiveDirectoryGroup> AuthenticateUserAndGetGroups(string user, string password, bool allowImplicitPrincipalName)
        {
            Debugging.AlwaysAssert(UtilityError.TheHelperProvidedByTheActivedirectorysetMustBeUsed, false);
            return null;
        }

        public virtual AuthenticationResult GetUserAuthenticationInformation(string user, string password, bool getGroupsToo,
            List<string> adAttributesOfInterest, bool allowImplicitPrincipalName, bool fastStateAndInfo, TextWriter debugStream = null)
        {
            Debugging.AlwaysAssert(UtilityError.TheHelperProvidedByTheActivedirectorysetMustBeUsed, false);
            return null;
        }

        private static string GetDirectorySearcherFilter()
        {
            using ( var searcher = new DirectorySearcher() )
                return searcher.Filter;
        }

        public interface IFilterItem //do NOT remove the use of the 'interface' type from the filtering interface.
        {   //This interface ensures no equal filter item types (aka OR_FilterItem) can be dumped in the same list, causing infinite looping and crashes.
            string ToString();
        }

        public class FilterItem : ActiveDirectoryHelper.IFilterItem
        {
            public string PropertyName;
            public string PropertyValue;
            public string Operator = "=";

            public override string ToString()
            {
                // For example, PropertyName "cn", Operator "=" and PropertyValue "j*" give
                // "(cn=j*)". The value is inserted as given.
                return "(" + this.PropertyName + this.Operator + this.PropertyValue + ")";
            }
        }

        public class NOT_FilterItem : ActiveDirectoryHelper.IFilterItem
        {
            //For exclusion (i.e. "NOT" )
            public const string c_Operator = "(!";
            public ActiveDirectoryHelper.IFilterItem FilterItem;
            public override string ToString() { return c_Operator + (this.FilterItem == null ? "" : this.FilterItem.ToString()) + ")"; }
        }

        public class AND_FilterItem : ActiveDirectoryHelper.IFilterItem
        {
            //For "AND"
            public const string c_Operator = "(&";
            public IEnumerable<ActiveDirectoryHelper.IFilterItem> FilterItems;

            public override string ToString()
            {
                return c_Operator + (this.FilterItems == null ? "" : this.FilterItems.ConcatenateToString()) + ")";
            }
        }

        public class OR_FilterItem : ActiveDirectoryHelper.IFilterItem
        {
            //For "OR"
            public const string c_Operator = "(|";
            public IEnumerable<ActiveDirectoryHelper.IFilterItem> FilterItems;

            public override string ToString()
            {
                return c_Operator + (this.FilterItems == null ? "" : this.FilterItems.ConcatenateToString()) + ")";
            }
        }

        public enum SearchFor
        {
            Users = 1,
            Groups = 2,
            UsersAndGroups = 3
        }

        /// <summary>
        /// These values are passed straight through as maxReturnValues, so they must stay equal to
        /// the cases handled in Search.
        /// </summary>
        public enum HowMany
        {
            One = 1,
            Default = 0,
            All = -1
        }

        public SearchResultCollection Search(SearchFor searchFor, string likeValue = null,
            IEnumerable<IFilterItem> additionalFilters = null,
            IEnumerable<string> propertiesToLoad = null,
            HowMany howMany = HowMany.All)
        {
            return Search(searchFor, likeValue, (int)howMany, additionalFilters, propertiesToLoad);
        }

        public SearchResultCollection SearchOne(SearchFor searchFor, string likeValue = null,
            IEnumerable<IFilterItem> additionalFilters = null, IEnumerable<string> propertiesToLoad = null)
        {
            return Search(searchFor, likeValue, additionalFilters, propertiesToLoad, HowMany.One);
        }

        public SearchResultCollection SearchAll(SearchFor searchFor, string likeValue = null,
            IEnumerable<IFilterItem> additionalFilters = null, IEnumerable<string> propertiesToLoad = null)
        {
            return Search(searchFor, likeValue, additionalFilters, propertiesToLoad, HowMany.All);
        }

        public SearchResultCollection Search(SearchFor searchFor, string likeValue, int maxReturnValues,
            IEnumerable<IFilterItem> additionalFilters = null, IEnumerable<string> propertiesToLoad = null)
        {
            // The accepted range is -1 to 1000: -1 for all, 0 for the server default, 1 for one,
            // and up to 1000 as an explicit cap.
            DebuggingNoTranslate.AlwaysAssert(maxReturnValues >= -1);
            DebuggingNoTranslate.AlwaysAssert(maxReturnValues <= 1000);

            var props = new List<string>();
            // objectClass is always loaded first, ahead of any caller properties.
            props.Add(c_objectClassPropertyName);
            if ( propertiesToLoad != null )
                foreach ( string p in propertiesToLoad )
                    props.Add(p);
            using ( var searcher = new DirectorySearcher("", props.ToArray()) )
            {
                switch ( searchFor )
                {
                    case ActiveDirectoryHelper.SearchFor.Users:
                        searcher.AddToFilter(c_objectClassPropertyName, "user", "=");
                        break;
                    case ActiveDirectoryHelper.SearchFor.Groups:
                        searcher.AddToFilter(c_objectClassPropertyName, "group", "=");
                        break;
                    case ActiveDirectoryHelper.SearchFor.UsersAndGroups:
                        searcher.AddToFilter(new ActiveDirectoryHelper.OR_FilterItem()
                        {
                            FilterItems = new ActiveDirectoryHelper.FilterItem[]{new ActiveDirectoryHelper.FilterItem(){
                            PropertyName = ActiveDirectoryHelper.c_objectClassPropertyName, PropertyValue = "user"},
                            new ActiveDirectoryHelper.FilterItem(){
                            PropertyName = ActiveDirectoryHelper.c_objectClassPropertyName, PropertyValue = "group"}}
                        });
                        break;
                }
                //No computer accounts
                // Computer accounts also carry objectClass=user in Active Directory, so without
                // this NOT term a Users search would also return machines. It wraps the class
                // filter built so far in an outer AND. The like-value and additional filters are
                // added only after this point.
                searcher.Filter = "(&(!(" + c_objectClassPropertyName + "=computer))" + searcher.Filter + ")";

                if ( likeValue != null )
                {
                    // The converted pattern is matched against either sAMAccountName or cn.
                    likeValue = SearchExpresionUtilities.ToActiveDirectoryLike(likeValue);
                    searcher.AddToFilter(new ActiveDirectoryHelper.OR_FilterItem()
                    {
                        FilterItems = new ActiveDirectoryHelper.FilterItem[]{new ActiveDirectoryHelper.FilterItem(){
                            PropertyName = c_sAMAccountNamePropertyName, PropertyValue = likeValue},
                            new ActiveDirectoryHelper.FilterItem(){
                            PropertyName = c_cnPropertyName, PropertyValue = likeValue}}
                    });
                }

                if ( additionalFilters != null )
                    foreach ( var additionalFilter in additionalFilters )
                        searcher.AddToFilter(additionalFilter);

                if ( maxReturnValues > 1000 )
                    maxReturnValues = -1;
                switch ( maxReturnValues )
                {
                    case (int)HowMany.One:
                        searcher.SizeLimit = 1;
                        break;
                    case (int)HowMany.All:
                        // PageSize turns on paged retrieval, so All is not cut off at the server's
                        // per-query result limit. SizeLimit stays at its default, which is no
                        // client limit.
                        searcher.PageSize = 1000;
                        break;
                    case (int)HowMany.Default:
                        // A SizeLimit of 0 leaves the cap to the server's own limit.
                        searcher.SizeLimit = 0;
                        break;
                    default:
                        // The values 2 to 1000 become an explicit client-side cap.
                        searcher.SizeLimit = maxReturnValues;
                        break;
                }
                return Search(searcher);
            }
        }

        public virtual SearchResultCollection Search(DirectorySearcher searcher)
        {
            Debugging.AlwaysAssert(UtilityError.TheHelperProvidedByTheActivedirectorysetMustBeUsed, false);
            return null;
        }

        #endregion
        #region Utilities
        #region OU (Organization Unit) access
        /// <summary>
        /// Requires a non-null, dot-separated DNS Name. Each label becomes one dc= component under
        /// the same host.
        /// </summary>
        public string LdapUrl { get { return "LDAP://" + Name + "/dc="
            + Name.Split('.').ConcatenateToString(",dc=");
        } }

        public List<string> AllOrganizationalUnits()
        {
            using ( DirectoryEntry ldapConnection = new DirectoryEntry(LdapUrl) )
            using ( DirectorySearcher searcher = new DirectorySearcher(ldapConnection) )
            {
                // Subtree scope from the domain root returns every entry with an ou attribute at
                // any depth. Each result's ADsPath is returned.
                searcher.SearchScope = SearchScope.Subtree;
                searcher.Filter = "(ou=*)";
                using ( SearchResultCollection results = searcher.FindAll() )
                    return results.Cast<SearchResult>().Select(r => r.Path).ToList();
            }
        }
        #endregion
        #endregion
        #region IDisposable
        ~ActiveDirectoryHelper()// finalizer
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)// non-public, virtual dispose method with boolean parameter
        {
            // The context is disposed only on the explicit Dispose path. Managed objects must not
            // be touched from the finalizer. m_Disposed is set on both paths, so later calls do
            // nothing.
            if ( !m_Disposed )
                if ( disposing )
                {
                    if ( m_PrincipalContext != null )
                    {
                        m_PrincipalContext.Dispose();
                        m_PrincipalContext = null;
                    }
                }
            m_Disposed = true;
        }

        protected bool m_Disposed;

        public virtual void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
        #region Constants
        public const string c_LocalAdministratorsGroupName = "Administrators";
        public const string c_LocalUsersGroupName = "Users";
        public const string c_objectClassPropertyName = "objectClass";
        public const string c_sAMAccountNamePropertyName = "sAMAccountName";
        public const string c_cnPropertyName = "cn";
        public const string c_CloseBracket = ")";
        #endregion
    }
}
