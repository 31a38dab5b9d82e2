/*
 * Holds one RabbitMQ server's connection settings in public fields, copied from the constructor
 * arguments without checks; Port is kept as a string.
 */
using RabbitMQ.Client;
using System.Windows;

namespace ZenvaDor.Library
{
    public class TestRmqConfig
    {
        public string Url;
        public string Port;
        public string DefaultUser;
        public string DefaultPass;
        public string DefaultVhost;

        private readonly string fileName = "RmqConfig.json";

        public TestRmqConfig(string url, string port, string defaultUser, string defaultPass, string defaultVhost)
        {
            Url = url;
            Port = port;
            DefaultUser = defaultUser;
            DefaultPass = defaultPass;
            DefaultVhost = defaultVhost;
        }
    }
}
