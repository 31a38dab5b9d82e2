using System;
using System.IO;
using System.Linq;

namespace RPCServer.Library
{
    /// <summary>
    /// Samples this machine's resources into a ResourceCache and appends the samples, every
    /// ResourceDataWriteFrequency seconds, to a dated .txt file in the folder
    /// ResourceDataController zips and sends.
    /// </summary>
    public class ResourceDataWriter
    {
        ResourceCache cache;
        System.Timers.Timer timer;

        public void Init()
        {
            cache = new ResourceCache("ResourceData", 10, 60, Configs.dorrivioConfig.MinuteFrame, Configs.logger);
            cache.GetPerformanceDataTask();
            timer = new System.Timers.Timer(1000 * Configs.dorrivioConfig.ResourceDataWriteFrequency);
            timer.Elapsed += (s, e) => Write();
            timer.Start();
        }

        void Write()
        {
            try
            {
                var folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\CyvoTro ADConnector\\Resource Performance Data\\" + Configs.serviceName;
                Directory.CreateDirectory(folder);
                var samples = cache.GetActionCache();
                cache.ClearCache();
                File.AppendAllLines(Path.Combine(folder, $"{DateTime.Now:yyyy-MM-dd}.txt"), samples.Select(s => s.Key + "|" + s.Value));
            }
            catch (Exception ex)
            {
                Configs.logger.Debug("ResourceDataWriter: " + ex);
            }
        }
    }
}
