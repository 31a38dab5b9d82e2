using System;
using System.DirectoryServices.AccountManagement;
using ADBusinessLogic.Library;
using RPCServer.Library;

namespace ADBusinessLogic.Searchers
{
    /// <summary>
    /// Holds an empty UserPrincipal whose context serves identity lookups and password checks.
    /// </summary>
    public class UserPrincipalCL
    {
        internal UserPrincipal oUserPrincipal;
        public UserPrincipalCL(string DomainName = null, bool CheckPort = false)
        {
            if (string.IsNullOrEmpty(DomainName))
            {
                DomainName = Configs.dorrivioConfig.LdapDomain;
            }
            PrincipalContext pc;
            if (Configs.dorrivioConfig.NTLM)
            {
                // SSL is used only when CheckPort and LdapSsl are both set. The null container
                // searches from the domain's default naming context.
                if (CheckPort && Configs.dorrivioConfig.LdapSsl)
                {
                    pc = new PrincipalContext(ContextType.Domain, DomainName, null, ContextOptions.Negotiate | ContextOptions.SecureSocketLayer, Configs.dorrivioConfig.LdapUser, Configs.dorrivioConfig.LdapPass);
                }
                else
                {
                    pc = new PrincipalContext(ContextType.Domain, DomainName, Configs.dorrivioConfig.LdapUser, Configs.dorrivioConfig.LdapPass);
                }
            }
            else
            {
                // Without NTLM the context binds as the process identity.
                pc = new PrincipalContext(ContextType.Domain, DomainName);
            }
            oUserPrincipal = new UserPrincipal(pc);
        }

        public PrincipalSearcher GetPrincipalSearcher()
        {
            // The empty template matches every user.
            return new PrincipalSearcher(oUserPrincipal);
        }

        public User GetUserByldap(string ldapGuid)
        {
            UserPrincipal test = UserPrincipal.FindByIdentity(oUserPrincipal.Context, System.DirectoryServices.AccountManagement.IdentityType.Guid, ldapGuid);
            return new User(test);
        }

        public User GetUserBySAMorUPN(string UserName)
        {
            return UserName.Contains('@') ? GetUserByUPN(UserName) : GetUserBySAM(UserName);
        }

        public User GetUserBySAM(string SamAccountName)
        {
            UserPrincipal test = UserPrincipal.FindByIdentity(oUserPrincipal.Context, IdentityType.SamAccountName, SamAccountName);
            return new User(test);
        }

        public User GetUserByUPN(string UserPrincipalName)
        {
            UserPrincipal test = UserPrincipal.FindByIdentity(oUserPrincipal.Context, IdentityType.UserPrincipalName, UserPrincipalName);
            return new User(test);
        }

        public bool CheckPassword(string username, string password)
        {
            try
            {
                // Checks run in order: existence (401), disabled (409), expired (1793), and only
                // then the password itself.
                UserPrincipal user = UserPrincipal.FindByIdentity(oUserPrincipal.Context, username);
                if (user == null)
                {
                    throw new Exception("401:user Not found");
                }
                else if (!user.Enabled.Value)
                {
                    throw new Exception("409:user is disabled");
                }
                else if (user.AccountExpirationDate.HasValue && user.AccountExpirationDate < DateTime.Now)
                {
                    throw new Exception("1793:The user's account has expired.");
                }
                // A wrong password returns false, while account problems throw coded exceptions
                // instead.
                return oUserPrincipal.Context.ValidateCredentials(username, password, ContextOptions.Negotiate);
            }
            catch (Exception ex)
            {
                // Errors are logged at debug level and rethrown unchanged.
                ControllerLog.WriteLog($"CheckPassword : {ex.Message}", LogType.Debug);
                throw ex;
            }
        }
    }
}
