using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;

namespace ADBusinessLogic.Library
{
  /// <summary>
  /// Exception-safe helpers for the "upn_mode = true" lookup fallback.
  /// </summary>
  internal static class UpnModeLookup
  {
    /// <summary>
    /// Runs the userprincipalname-targeted lookup first. If it throws an unexpected exception
    /// or returns no results, runs the original samaccountname-based filter as a fallback and
    /// flags the result so the caller can emit a corresponding log line.
    /// When <paramref name="useUpn"/> is false, only the primary (SAM) lookup is attempted —
    /// behavior is identical to a direct call.
    /// </summary>
    internal static T WithSamFallback<T>(bool useUpn, Func<T> lookup, Func<T> samLookup,
      out bool usedSamFallback) where T : class
    {
      usedSamFallback = false;

      if (!useUpn)
        return lookup();

      // Stays null when the UPN lookup threw, so the final return yields null only when neither
      // path found anything and nothing was thrown.
      T upnHit = null;
      ExceptionDispatchInfo capturedException = null;

      try
      {
        upnHit = lookup();
        if (upnHit != null)
          return upnHit;
      }
      catch (Exception e)
      {
        // Capture keeps the original stack trace, so the later rethrow points at the UPN lookup
        // failure.
        capturedException = ExceptionDispatchInfo.Capture(e);
      }

      // UPN lookup found nothing (or threw): retry with the original SAM filter.
      try
      {
        T samHit = samLookup();
        if (samHit != null)
        {
          usedSamFallback = true;
          return samHit;
        }
      }
      catch (Exception) when (capturedException != null)
      {
        // Intentionally swallow the fallback exception so it can't mask the original error.
      }

      // Nothing from either path: surface the original exception (or null).
      capturedException?.Throw();
      return upnHit;
    }

    /// <summary>
    /// Merges a SAM-fallback pass into a list of already-found UPN hits. Only domains in
    /// <paramref name="domains"/> that got no UPN hit are passed to the SAM sweep, and its
    /// results are appended to a copy of the UPN hits. When <paramref name="useUpn"/> is false,
    /// or when every listed domain already matched via UPN, the original list is returned
    /// unchanged (usedSamFallback = false), so the caller can skip logging.
    /// </summary>
    internal static List<Dictionary<string, string>> AddSamHitsForMissedDomains(
      bool useUpn,
      List<Dictionary<string, string>> upnHits,
      IEnumerable<string> domains,
      Func<List<string>, List<Dictionary<string, string>>> samLookup,
      out bool usedSamFallback)
    {
      usedSamFallback = false;

      if (!useUpn)
        return upnHits;

      // A domain is "missed" when none of the UPN hits came from it.
      HashSet<string> matched = new HashSet<string>(upnHits.Select(u => u["domain"]));
      List<string> missedDomains = domains
        .Where(d => !matched.Contains(d))
        .ToList();

      if (missedDomains.Count == 0)
        return upnHits;

      var merged = new List<Dictionary<string, string>>(upnHits);

      // usedSamFallback becomes true only when the sweep returns at least one match. An empty
      // sweep still returns the new copy.
      foreach (var samMatch in samLookup(missedDomains))
      {
        merged.Add(samMatch);
        usedSamFallback = true;
      }

      return merged;
    }
  }
}
