using GarriLor.Configs;

// The runs share the services, the cloud stand-in's queues and the service-control state: one test at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary>
    /// Connection details of the services scripts/services.sh starts (read from its env file).
    /// </summary>
    internal static class Services
    {
        // Tests block pool threads waiting on replies and processes while in-process servers (GarriLor's
        // handlers) need pool threads to answer: start the pool large enough for both.
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void GrowThreadPool() => ThreadPool.SetMinThreads(64, 64);

        public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
        static readonly Dictionary<string, string> values = Load();

        static Dictionary<string, string> Load()
        {
            var file = Environment.GetEnvironmentVariable("SERVICES_ENV") ?? Path.Combine(Root, ".services/services.env");
            var d = new Dictionary<string, string>();
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(file), @"(\w+)=('[^']*'|""[^""]*""|\S+)"))
                d[m.Groups[1].Value] = m.Groups[2].Value.Trim('\'', '"');
            return d;
        }

        public static string Get(string name) => Environment.GetEnvironmentVariable(name) ?? values[name];

        /// <summary>A broker user of its own (rights on "/" and unsecured_vhost), so runs in parallel do not share queues.</summary>
        public static string NewRmqUser(string password)
        {
            string name = "w-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            using var p = System.Diagnostics.Process.Start("bash", new[] { Path.Combine(Root, "scripts/services.sh"), "rmq-user", name, password });
            p.WaitForExit();
            return name;
        }

        public static AMQPConfig Amqp(string queue) =>
            new AMQPConfig(url: Get("RMQ_HOST"), userName: Get("RMQ_USER"), password: Get("RMQ_PASS"), virtualHost: Get("RMQ_VHOST"), consumerGroupName: queue);

        public static readonly Dictionary<string, string> Keys = new Dictionary<string, string>
        {
            { "0", "test-key-zero" }, { "1", "test-key-one" }, { "2", "test-key-two" }, { "3", "test-key-three" }
        };
    }
}
