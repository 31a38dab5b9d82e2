/*
 * Holds restart, traffic playback, RmqTimeoutLimit, prefetch and heartbeat settings; both restart
 * fields default to the text DoNotRestart.
 */
namespace ADBusinessLogic.Configurations;

public class OpenConfig
{
    public string RestartTime { get; set; } = "DoNotRestart";
    public string RestartPeriod { get; set; } = "DoNotRestart";
    public bool RunTrafficPlayback { get; set; }
    public int RmqTimeoutLimit { get; set; } = 2000;
    public ushort PrefetchCount { get; set; }
    public int HeartbeatTimeoutMs { get; set; } = 750;
}
