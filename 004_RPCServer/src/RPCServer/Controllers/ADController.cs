/*
 * Answers directory queries: each method takes request arguments and a Sender, asks ADService or
 * AuthService, and replies through sender.Send with an action name, an HTTP status code as an int
 * and a JSON body. Most methods pass caught exceptions to Helper.SendException. GetPagedGroups and
 * GetGroupsOfUser forward the action, status and response the service built, while the others
 * choose the status themselves.
 */
using GarriLor.Library;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RPCServer.Library;
using RPCServer.Services;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Net;

namespace RPCServer.Controllers
{
  public class ADController
  {
    /// <summary>
    /// One service of each kind per controller, reused by every call on it.
    /// </summary>
    ADService _adService = new ADService();
    AuthService _authService = new AuthService();

    public void GetUserDN(string username, string domain, Sender sender)
    {
      var response = new JObject();
      string userLdap = _adService.GetUserDN(username, domain);

      // A null or empty DN counts as not found and gets 404 with a message under UserDomainList;
      // otherwise the reply echoes the domain with the DN.
      if(string.IsNullOrEmpty(userLdap))
      {
        response.Add("UserDomainList", "User not found.");
        sender.Send("response", (int)HttpStatusCode.NotFound, response);
        return;
      }

      response.Add("domain", domain);
      response.Add("dn", userLdap);
      sender.Send("response", (int)HttpStatusCode.OK, response);
    }

    public void GetAllGroups(string method, Sender sender)
    {
      int statusCode = (int)HttpStatusCode.OK;

      try
      {
        object result = _adService.GetAllGroups(method);
        // A null result becomes an empty JSON array with 404, so a miss still sends a body rather
        // than null.
        if(result == null)
        {
          result = new JArray();
          statusCode = (int)HttpStatusCode.NotFound;
        }
        sender.Send("response", statusCode, result);
      }
      catch(Exception e)
      {
        Helper.SendException(e, sender);
      }
    }

    public void GetPagedGroups(string filter, string method, Sender sender)
    {
      try
      {
        JObject result;
        // Only the exact, case-sensitive string "gc" picks the global-catalog search; any other
        // value goes to LDAP, and a null method throws into the catch.
        if(method.Equals("gc"))
        {
          result = _adService.GetAllGroupsGC(filter, sender);
        }
        else
        {
          result = _adService.GetAllGroupsLDAP(filter, sender);
        }

        // The result must hold action, status and response keys, or the indexing throws into the
        // catch.
        sender.Send(result["action"].ToString(), result["status"].ToObject<int>(), result["response"]);
      }
      catch(Exception e)
      {
        Helper.SendException(e, sender);
      }
    }
    public void GetGroup(string ldapGuid, Sender sender)
    {
      try
      {
        object result = _adService.GetGroup(ldapGuid);
        if(result == null)
        {
          sender.Send("response", (int)HttpStatusCode.NotFound, new JObject() { { "message", "Group not found." } });
        }
        else
        {
          sender.Send("response", (int)HttpStatusCode.OK, result);
        }
      }
      catch(Exception e)
      {
        Helper.SendException(e, sender);
      }
    }

    public void GetFQNMulti(string[] ldapGuids, Sender sender)
    {
      try
      {
        Dictionary<string, int> result = _adService.GetFQNMulti(ldapGuids, sender);

        sender.Send("done", (int)HttpStatusCode.OK, result);
      }
      catch(Exception e)
      {
        Helper.SendException(e, sender);
      }
    }

    public void GetGroupsOfUser(string username, string domain, Sender sender)
    {
      try
      {
        string ldapDn = _adService.GetUserDN(username, domain);
        var result = _authService.GetGroupsOfUserRecursiveLDAP(ldapDn, sender);
        sender.Send(result["action"].ToString(), result["status"].ToObject<int>(), result["response"]);
      }
      catch(Exception e)
      {
        Helper.SendException(e, sender);
      }
    }

    public void IsUserActive(string ldapGuid, Sender sender)
    {
      var response = new JObject();
      bool isActive = _adService.IsUserActive(ldapGuid);
      response.Add("isActive", isActive);
      sender.Send("response", (int)HttpStatusCode.OK, response);
    }
  }
}
