/*
 * Resolves an email address to exactly one directory user through a caller-supplied search
 * delegate and returns an HTTP-style status code with a JSON body. Resolve checks its input, then
 * searches either one given domain or every listed domain. TrySearch turns a search exception into
 * an empty result, and the result builders map zero, one or several matches to 404, 200 or 409.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace ADBusinessLogic.Library
{
  public static class UserEmailLookup
  {
    public static string BuildEmailFilter(string email)
    {
      if (email == null) email = string.Empty;
      if (email.StartsWith("smtp:", StringComparison.OrdinalIgnoreCase))
      {
        email = email.Substring("smtp:".Length);
      }
      string escaped = LdapFilter.Escape(email);
      return $"(|(mail={escaped})(proxyAddresses=smtp:{escaped}))";
    }

    public static (int StatusCode, JToken BodyObj) Resolve(
      string email,
      string domain,
      List<string> allDomains,
      Func<string, string, int, List<Dictionary<string, string>>> searchFunc,
      int timeout = 0)
    {
      // The checks run in this order, so an empty email gives 400 even when the delegate is also
      // missing.
      if (string.IsNullOrEmpty(email))
      {
        return (400, JObject.FromObject(new { message = "Email is required." }));
      }

      if (searchFunc == null)
      {
        return (500, JObject.FromObject(new { message = "Search delegate not provided." }));
      }

      // A non-empty domain restricts the search to that domain; otherwise a null domain list
      // counts as empty, which ends in 404.
      if (!string.IsNullOrEmpty(domain))
      {
        return BuildSingleDomainResult(TrySearch(searchFunc, email, domain, timeout));
      }

      return ResolveAllDomain(email, allDomains ?? new List<string>(), searchFunc, timeout);
    }

    private static (int StatusCode, JToken BodyObj) BuildSingleDomainResult(List<Dictionary<string, string>> users)
    {
      // TrySearch maps exceptions to an empty list, so a failed search here also reports 404.
      if (users == null || users.Count == 0)
      {
        return (404, JObject.FromObject(new { message = "User not found." }));
      }

      if (users.Count > 1)
      {
        return (409, JObject.FromObject(new { message = "Multiple users matched the email." }));
      }

      // Success returns a one-element array rather than a bare object, the same shape as the
      // all-domain path.
      JArray resultsArr = new JArray { JToken.FromObject(users[0]) };
      return (200, (JToken)resultsArr);
    }

    private static (int StatusCode, JToken BodyObj) ResolveAllDomain(
      string email,
      List<string> allDomains,
      Func<string, string, int, List<Dictionary<string, string>>> searchFunc,
      int timeout)
    {
      // Walk every domain, keeping the first user match found; track how many
      // distinct domains had a match so we can reject cross-domain ambiguity.
      List<string> matchedDomains = new List<string>();
      Dictionary<string, string> firstMatch = null;

      foreach (string d in allDomains)
      {
        List<Dictionary<string, string>> result = TrySearch(searchFunc, email, d, timeout);
        if (result == null || result.Count == 0)
        {
          continue;
        }
        // More than one match inside a single domain returns 409 at once, without searching the
        // remaining domains.
        if (result.Count > 1)
        {
          return (409, JObject.FromObject(new { message = "Multiple users matched the email." }));
        }
        matchedDomains.Add(d);
        if (firstMatch == null)
        {
          firstMatch = result[0];
        }
      }

      if (matchedDomains.Count == 0)
      {
        return (404, JObject.FromObject(new { message = "User not found." }));
      }
      // For example, domains A and B each returning one user give 409, while A returning one and B
      // none gives 200 with A's user. A domain listed twice is searched and counted twice.
      if (matchedDomains.Count > 1)
      {
        return (409, JObject.FromObject(new { message = "Multiple users matched the email across domains." }));
      }
      JArray arr = new JArray { JToken.FromObject(firstMatch) };
      return (200, (JToken)arr);
    }

    private static List<Dictionary<string, string>> TrySearch(
      Func<string, string, int, List<Dictionary<string, string>>> searchFunc,
      string email,
      string domain,
      int timeout)
    {
      // A failure against one particular domain should not abort an all-domain search
      // across the remaining domains, so the per-domain exception is treated as a miss.
      try
      {
        return searchFunc(email, domain, timeout);
      }
      catch
      {
        return new List<Dictionary<string, string>>();
      }
    }
  }
}
