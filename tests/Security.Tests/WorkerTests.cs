using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The worker as DistributedTenantClient starts it, answering through the broker.
    /// </summary>
    public class WorkerTests
    {
        [Fact]
        public void UnregisteredWorkerAnswersOnlyTheRegistrationSet()
        {
            using var worker = new WorkerRun(registered: false);
            Assert.False(string.IsNullOrEmpty(worker.Queue));
            Assert.Equal(404, (int)((JObject)worker.Send("getStatus"))["status"]);
        }

        [Fact]
        public void RegisteredWorkerAnswersStatusInfoAndActions()
        {
            using var worker = new WorkerRun(registered: true);
            var status = (JObject)worker.Send("getStatus");
            Assert.Equal(200, (int)status["status"]);
            var info = (JObject)worker.Send("getInfo");
            Assert.Equal(200, (int)info["status"]);
            var actions = (JObject)worker.Send("getActions");
            Assert.Equal(200, (int)actions["status"]);
            Assert.Equal(404, (int)((JObject)worker.Send("noSuchAction"))["status"]);
        }
    }
}
