/*
 * Pairs a Process with its RMQUrl string; ProcessId reads process.Id.
 */
using System.Diagnostics;

namespace DistributedTenantClient.Library
{
    public class ProcessDetails
    {
        public Process process;

        public int ProcessId => process.Id;

        public string RMQUrl;
    }
}
