/*
 * Holds the per-domain and per-controller numbers behind weighted controller selection.
 * DomainControllerData keeps a summed elapsed time and a call count whose quotient is Average.
 * Domain turns the averages into cumulative integer weights, faster controllers getting larger
 * shares, and flags any controller averaging over 10000 as broken. TestDC runs a directory query
 * against one named controller and logs a failure.
 */
using ADBusinessLogic.Searchers;
using System.DirectoryServices;
using ADBusinessLogic.Library;

namespace RPCServer.Library
{
    public class Domain
    {
        public string DomainName;
        public Dictionary<string, DomainControllerData> domainControllers = new Dictionary<string, DomainControllerData>();
        private Int64 TotalAverage;
        /// <summary>
        /// Last cumulative weight, used as the exclusive upper bound of random draws.
        /// </summary>
        public int TotalWeight { get; private set; }
        /// <summary>
        /// Broken controllers are left out of both passes. Example: averages 100, 200 and 400 give
        /// TotalAverage 700 and shares 7, 3 and 1, stored cumulatively as 7, 10 and 11. Integer
        /// division rounds each share down.
        /// </summary>
        public void CalculatePerformanceWeight()
        {
            TotalWeight = 0;
            TotalAverage = 0;
            foreach (var dcItem in domainControllers)
            {
                if (dcItem.Value.Average > 10000)
                {
                    Configs.logger.Warn($"{dcItem.Value.DomainControllerName} taking {dcItem.Value.Average} ms to respond, "
                                      +$"total responses {dcItem.Value.Count} ");
                    dcItem.Value.isDCBroken = true;
                    continue;
                }

                TotalAverage = TotalAverage + dcItem.Value.Average; // This will set the overall performance weight for a given domain
            }
            foreach (var dcItem in domainControllers.Where(dc => dc.Value.isDCBroken == false))
            {
                // Average is never below 1, so this never divides by zero.
                TotalWeight = TotalWeight + Convert.ToInt32((TotalAverage / (dcItem.Value.Average)));
                dcItem.Value.performanceWeight = TotalWeight;
            }


        }

    }

    public class DomainControllerData
    {
        public string DomainControllerName;
        private Int64 sumElapsedTime;
        public Int64 Count;
        /// <summary>
        /// Cumulative upper bound of this controller's share of random draws, set by
        /// Domain.CalculatePerformanceWeight.
        /// </summary>
        public int performanceWeight;
        public bool isDCBroken;

        public Int64 SumElapsedTime
        {
            get { return sumElapsedTime; }
            // Clamped to at least 1, so Average never comes out as 0.
            set { sumElapsedTime = value < 1 ? 1 : value; }
        }
        
        public int Average
        {
            get
            {
                // Floor of sum over count, never below 1: sum 4500 with count 3 gives 1500, and a
                // sum below the count returns 1 directly.
                if (sumElapsedTime < Count)
                    return 1;
                int average = (int)(SumElapsedTime / (Count < 1 ? 1 : Count));
                return average < 1 ? 1 : average;
            }
        }


        public DomainControllerData(string domainControllerName, int performanceWeight)
        {
            DomainControllerName = domainControllerName;
            this.performanceWeight = performanceWeight;
            // Starting with sum 1 and count 1 gives Average 1, so a new domain's controllers share
            // the weight evenly.
            this.SumElapsedTime = 1;
            Count = 1;
            isDCBroken = false;
        }
        /// <summary>
        /// Runs a group search against this one controller. Indexing the first result makes an
        /// empty answer throw, so any error or empty result is logged as a failed test. The result
        /// is otherwise discarded.
        /// </summary>
        public void TestDC(string domainName)
        {
            try
            {
                string PrivilegedGroupsQuery = "(&" + "(objectCategory=group)" + "(groupType:1.2.840.113556.1.4.803:=2147483648)" + "(!(groupType:1.2.840.113556.1.4.803:=1))" + ")";

                DirectorySearchCL searcher = new DirectorySearchCL(domainName, false, "", "", DomainControllerName);

                var src = searcher.SearchDeForAll(PrivilegedGroupsQuery, null);
                String resDn = src[0].Properties["distinguishedName"][0].ToString();
            }
            catch
            {
                Configs.logger.Warn($"testing DC : {DomainControllerName}.{domainName} failed, on performance weighting");
            }

        }
    }
}
