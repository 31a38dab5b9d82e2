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
    }
}
