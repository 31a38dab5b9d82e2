// Stand-in for the cloud's RPC actions that the connector calls on the queues "auth-receiver"
// and "open-auth-receiver" (answered through GarriLor's RPCHandler, from the state file).
using System.Security.Cryptography;
using System.Text;
using GarriLor.Library;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cloud
{
    internal class RpcActions
    {
        // Groups per "chunk" reply of listAllDBGroups.
        private const int ChunkSize = 100;
        private readonly StateFile _state;

        internal RpcActions(StateFile state)
        {
            _state = state;
        }

        internal Dictionary<string, RPCAction> Map()
        {
            var actions = new[]
            {
                new RPCAction("getRMQUrl", new Action<int, Sender>(GetRMQUrl)),
                new RPCAction("listAllDBGroups", new Action<int, string, Sender>(ListAllDBGroups)),
                new RPCAction("auditDiagnosticReport", new Action<int, string, string, Sender>(AuditDiagnosticReport)),
            };
            return actions.ToDictionary(action => action.Key);
        }

        /// <summary>
        /// 003 Config.GetRMQUrl reads "response" as the list of broker hosts for its tenant.
        /// </summary>
        private void GetRMQUrl(int tenantId, Sender sender)
        {
            var tenant = _state.Update(s =>
            {
                s.Record("rpc", "getRMQUrl", new JObject { { "tenantId", tenantId } });
                return s.FindTenant(tenantId);
            });
            if (tenant == null)
                sender.Send("response", 404, $"tenant {tenantId} not found");
            else
                sender.Send("response", 200, tenant.shardUrls);
        }

        /// <summary>
        /// 004 CacheGroupsController.GetGroupsList casts the result to a JArray, which GarriLor's
        /// RpcClient builds (ResponseType.JObjectChunk) from "chunk" replies ended by "done". The
        /// "done" reply carries the list's hash; an unknown building gets one error "response".
        /// </summary>
        private void ListAllDBGroups(int buildingId, string hash, Sender sender)
        {
            var groups = _state.Update(s =>
            {
                s.Record("rpc", "listAllDBGroups", new JObject { { "buildingId", buildingId }, { "hash", hash } });
                return s.FindBuilding(buildingId)?.groups;
            });
            if (groups == null)
            {
                sender.Send("response", 404, $"building {buildingId} not found");
                return;
            }
            for (int i = 0; i < groups.Count; i += ChunkSize)
                sender.Send("chunk", 200, groups.Skip(i).Take(ChunkSize).ToList());
            string listHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(groups)))).ToLowerInvariant();
            sender.Send("done", 200, new JObject { { "hash", listHash }, { "count", groups.Count } });
        }

        /// <summary>
        /// 006 ConnectorDiagnostics.AuditDiagnosticReport logs the "response" text of the reply.
        /// </summary>
        private void AuditDiagnosticReport(int tenantId, string serviceName, string ipAddress, Sender sender)
        {
            bool known = _state.Update(s =>
            {
                s.Record("rpc", "auditDiagnosticReport", new JObject { { "tenantId", tenantId }, { "serviceName", serviceName }, { "ipAddress", ipAddress } });
                return s.FindTenant(tenantId) != null;
            });
            if (!known)
                sender.Send("response", 404, $"tenant {tenantId} not found");
            else
                sender.Send("response", 200, $"Diagnostic report recorded for tenant {tenantId}, service {serviceName}, address {ipAddress}");
        }
    }
}
