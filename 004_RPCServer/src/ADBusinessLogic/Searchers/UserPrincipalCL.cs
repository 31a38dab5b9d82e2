/*
 * Opens a domain PrincipalContext with the configured account or the process identity, and looks
 * up users through it by GUID, SAM name or UPN. Each lookup result is wrapped in User.
 * CheckPassword checks that the account exists, is enabled and is not expired, then validates the
 * password with Negotiate. Failures are thrown as exceptions whose messages start with a numeric
 * status, and they are logged at Debug level first.
 */
using System;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using ADBusinessLogic.Library;
using static RPCServer.Library.Configs;

namespace ADBusinessLogic.Searchers
{
    public class UserPrincipalCL
    {
        internal UserPrincipal oUserPrincipal;
        
        /// <summary>
        /// An empty DomainName falls back to dorrivioConfig.LdapDomain. Without NTLM the context uses
        /// the process credentials. With NTLM it uses the configured account, and Negotiate with
        /// SSL is used only when both CheckPort and LdapSsl are set.
        /// </summary>
        public UserPrincipalCL(string DomainName = null, bool CheckPort = false)
        {
            if (string.IsNullOrEmpty(DomainName))
            {
                DomainName = dorrivioConfig.LdapDomain;
            }

            var context = (dorrivioConfig.NTLM
                                ? (CheckPort && dorrivioConfig.LdapSsl
                                    ? new PrincipalContext(ContextType.Domain, DomainName, null, ContextOptions.Negotiate | ContextOptions.SecureSocketLayer, dorrivioConfig.LdapUser, dorrivioConfig.LdapPass)
                                    : new PrincipalContext(ContextType.Domain, DomainName, dorrivioConfig.LdapUser, dorrivioConfig.LdapPass))
                                : new PrincipalContext(ContextType.Domain, DomainName));

            // The UserPrincipal only carries the context; every lookup below uses
            // oUserPrincipal.Context.
            oUserPrincipal = new UserPrincipal(context);

        }

        public PrincipalSearcher GetPrincipalSearcher()
        {
            return new PrincipalSearcher(this.oUserPrincipal);
        }

        public User GetUserByldap(string ldapGuid)
        {
            // FindByIdentity returns null when nothing matches, and that null is passed to User as
            // is.
            return new User(UserPrincipal.FindByIdentity(oUserPrincipal.Context, IdentityType.Guid, ldapGuid));
        }

        public User GetUserBySAMorUPN(string UserName)
        {
            if (!UserName.Contains('@'))
            {
                return GetUserBySAM(UserName);
            }
            else
            {
                return GetUserByUPN(UserName);
            }
        }

        public User GetUserBySAM(string SamAccountName)
        {
            return new User(UserPrincipal.FindByIdentity(oUserPrincipal.Context, IdentityType.SamAccountName, SamAccountName));
        }

        public User GetUserByUPN(string UserPrincipalName)
        {
            return new User(UserPrincipal.FindByIdentity(oUserPrincipal.Context, IdentityType.UserPrincipalName, UserPrincipalName));
        }


        /// <summary>
        /// Checks that the user exists, is enabled and not expired, then validates the password.
        /// </summary>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public bool CheckPassword(string username ,string password)
        {

            try
            {
                // Without an IdentityType, the name may match any supported identity form.
                UserPrincipal user = UserPrincipal.FindByIdentity(oUserPrincipal.Context, username);

                if (user == null)
                    throw new Exception("401:user Not found");

                // Enabled is nullable; a null value makes the cast throw
                // InvalidOperationException, which is logged and rethrown like the status errors.
                if (!(bool)user.Enabled)
                    throw new Exception("409:user is disabled");

                // Compared against local time, so an expiration earlier than now rejects the user
                // before any password check.
                if (user.AccountExpirationDate != null && user.AccountExpirationDate < DateTime.Now)
                    throw (new Exception("1793:The user's account has expired."));

                // A wrong password returns false instead of throwing.
                return oUserPrincipal.Context.ValidateCredentials(username, password, ContextOptions.Negotiate);
            }
            catch (Exception ex)
            {
                ControllerLog.WriteLog("CheckPassword : "+ex.Message, LogType.Debug);
                throw ex;
            }
           
        }
    }
}
