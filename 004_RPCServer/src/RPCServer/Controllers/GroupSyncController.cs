/*
 * Runs group membership lookups over the remote channel. SetFunctions picks a fallback lookup from
 * the getMembers entry of Configs.dorrivioConfig.Methods, and GetMembers calls either the lookup
 * named by the caller or that fallback, sending results through a GroupSyncSender before a final
 * "done" message. SetFunctions must run before GetMembers takes a fallback path, otherwise
 * GetMembersDefault is still null and the call fails into the catch.
 */
using RPCServer.Library;
using RPCServer.Services;

namespace RPCServer.Controllers;

public class GroupSyncController
{
    /// <summary>
    /// Signature shared by the GroupSyncService lookups, so any of them can be stored as the
    /// fallback.
    /// </summary>
    public delegate void GetMembersFunc(string ldapGuid, GroupSyncSender gss, HashSet<string>? groupGuids);

    private GetMembersFunc GetMembersDefault;

    public void SetFunctions()
    {
        if (Configs.dorrivioConfig.Methods != null)
        {
            var method = "default";
            // Without a getMembers entry the "default" label reaches the switch's default branch,
            // which is manual recursion; unknown labels end there too.
            if (Configs.dorrivioConfig.Methods.ContainsKey("getMembers")) method = Configs.dorrivioConfig.Methods["getMembers"];

            Configs.logger.Info("Setting groupsync method: " + method);

            switch (method)
            {
                case "am":
                    GetMembersDefault = GroupSyncService.GetMembersAM;
                    break;
                case "mr":
                    GetMembersDefault = GroupSyncService.GetMembersManualRecursion;
                    break;
                case "adv":
                    GetMembersDefault = GroupSyncService.GetMembersAdvancedQuery;
                    break;
                case "protocols":
                    GetMembersDefault = GroupSyncService.GetMembersProtocols;
                    break;
                default:
                    GetMembersDefault = GroupSyncService.GetMembersManualRecursion;
                    break;
            }

            return;
        }
        
        // Methods being null also selects manual recursion.
        GetMembersDefault = GroupSyncService.GetMembersManualRecursion;
    }

    public void GetMembers(string ldapGuid, string method, GarriLor.Library.Sender sender, bool failOnPartial = false)
    {
        if (string.IsNullOrEmpty(ldapGuid))
        {
            sender.Send("response", 400, "ldapGuid must be provided.");
            return;
        }

        // The wrapper is disposed when the method returns, after the "done" message below has been
        // sent.
        using var gss = new GroupSyncSender(sender);

        try
        {
            Configs.logger.Debug("GroupSync Method: " + method);
            
            switch(method)
            {
                case "adv":
                    GroupSyncService.GetMembersAdvancedQuery(ldapGuid, gss, null);
                    break;
                case "mr":
                    GroupSyncService.GetMembersManualRecursion(ldapGuid, gss, null);
                    break;
                case "am":
                    GroupSyncService.GetMembersAM(ldapGuid, gss, null);
                    break;
                case "protocols":
                    GroupSyncService.GetMembersProtocols(ldapGuid, gss, null);
                    break;
                case "sql":
                    try
                    {
                        GroupSyncService.GetMembersSQL(ldapGuid, gss, null);
                        // If the SQL lookup sent no records, the configured default lookup runs on
                        // the same wrapper.
                        if (gss.TotalRecords == 0) GetMembersDefault(ldapGuid, gss, null);
                    }
                    catch
                    {
                        // On failure the fallback runs only if nothing was sent yet; once records
                        // have gone out, a second lookup would add another member set on top of
                        // the partial one, so the error is passed on instead.
                        if (gss.TotalRecords != 0) throw;
                        GetMembersDefault(ldapGuid, gss, null);
                    }
                    break;
                default:
                    GetMembersDefault(ldapGuid, gss, null);
                    break;
            }

            // failOnPartial is passed to GroupSyncSender, which decides the status the final
            // message carries.
            sender.Send("done", gss.DoneStatus(failOnPartial), gss.DoneWithPartialStatus());
        }
        catch (Exception exception)
        {
            Helper.SendException(exception, sender);
        }
    }


    public void GetMembers2(string ldapGuid, string method, GarriLor.Library.Sender sender)
    {
        // Hands the whole request, sender included, to GroupSyncService.TestGS; there is no catch
        // here.
        GroupSyncService.TestGS(ldapGuid, method, sender);
    }

    public void GetUserInfo(string ldapGuid, GarriLor.Library.Sender sender)
    {
        try
        {
            var userInfo = GroupSyncService.GetUserInfo(ldapGuid);
            sender.Send("response", 200, userInfo);
        }
        catch (Exception exception)
        {
            Helper.SendException(exception, sender);
        }
    }

    public void GetUserInfoMulti(string[] ldapGuids, GarriLor.Library.Sender sender)
    {
        try
        {
            Configs.logger.Info("Request for " + ldapGuids.Length + " items");
            var userInfo = GroupSyncService.GetUserInfoMulti(ldapGuids, sender);
            // The service also receives the sender, and the combined result closes the exchange as
            // "done".
            sender.Send("done", 200, userInfo);
        }
        catch (Exception exception)
        {
            Helper.SendException(exception, sender);
        }
    }
}
