using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;

using ByteSizeLib; // used to print stream sizes in MB or GB

namespace ADBusinessLogic.Library
{
  public static class RunProcessHelper
  {
    /// <summary>
    /// Runs an executable with redirected output and waits for it. It reads standard error in the
    /// background while reading standard output line by line to the end, then waits for exit. Any exception is logged and
    /// turned into a message line in the returned text, so callers never see it thrown.
    /// </summary>
    public static string RunProcess(string exePath, string args, TextWriter tw, bool returnOutput, bool logOutput, bool returnErrorOutput = false)
    {
      // setup a string builder to capture the output of the process
      StringBuilder sb = new StringBuilder();
      try
      {
        double totalSize = 0;
        // The threshold starts at 0, so the first line with any bytes triggers a size report.
        ByteSize safetyThreshold = ByteSize.FromMegaBytes(0);
        double safetyThresholdBytes = safetyThreshold.Bytes;
        Boolean trackStreamSizeSucceeded = true; // used to track sizing errors - without this the log may become flooded by sizing error(s)
        using (Process processRun = new Process())
        {
          processRun.StartInfo.FileName = exePath;
          processRun.StartInfo.Arguments = args;
          processRun.StartInfo.UseShellExecute = false;
          processRun.StartInfo.RedirectStandardOutput = true;
          processRun.StartInfo.StandardOutputEncoding = Encoding.UTF8;
          processRun.StartInfo.RedirectStandardError = true;
          processRun.StartInfo.CreateNoWindow = true;
          processRun.Start();

          // read the output of the process
          string errorOutput;
          var errorRead = processRun.StandardError.ReadToEndAsync();
          string procLog;

          while (!processRun.StandardOutput.EndOfStream)
          {
            procLog = processRun.StandardOutput.ReadLine();
            if (tw != null)
            {
              tw.WriteLine(procLog);

              // calculate the size of the stream in memory, print the size as the stream as it grows
              if (trackStreamSizeSucceeded)
              {
                try
                {
                  // Counts only the UTF-8 bytes of the line text. The newline that WriteLine adds
                  // is not counted.
                  totalSize = totalSize + Encoding.UTF8.GetByteCount(procLog);
                  // After each report the threshold grows from its previous value, not from
                  // totalSize. It steps by 100 MB below 1000 MB and by 500 MB from then on: 0 →
                  // 100 → … → 900 → 1000 → 1500 → 2000. A single line that crosses several steps
                  // moves the threshold by only one step, so the lines that follow report again.
                  if (totalSize > safetyThresholdBytes)
                  {
                    safetyThreshold = ByteSize.FromBytes(totalSize);
                    // Sizes over 1 GB are shown in GB, anything smaller in MB, both with one
                    // decimal.
                    if (safetyThreshold.GigaBytes > 1)
                      ControllerLog.WriteLog("Written " + ByteSize.FromBytes(totalSize).GigaBytes.ToString("N1") + " GB so far", LogType.Info);
                    else
                      ControllerLog.WriteLog("Written " + ByteSize.FromBytes(totalSize).MegaBytes.ToString("N1") + " MB so far", LogType.Info);
                    // safetyThreshold was overwritten with the running total for display, so it is
                    // rebuilt from the byte threshold before stepping.
                    safetyThreshold = ByteSize.FromBytes(safetyThresholdBytes);
                    if (safetyThreshold.MegaBytes < 1000)
                    {
                      safetyThreshold = ByteSize.FromBytes(safetyThresholdBytes);
                      safetyThresholdBytes = safetyThreshold.AddMegaBytes(100).Bytes;
                    }
                    else
                    {
                      safetyThreshold = ByteSize.FromBytes(safetyThresholdBytes);
                      safetyThresholdBytes = safetyThreshold.AddMegaBytes(500).Bytes;
                    }
                  }
                }
                catch(Exception ex)
                {
                  // when the exception occurs, disable size tracking for the stream so the log is not flooded with sizing errors
                  ControllerLog.WriteLog("An error occurred while calculating the size of the stream", LogType.Info);
                  ControllerLog.WriteLog("The process will continue, but no more updates will appear in the log", LogType.Info);
                  ControllerLog.WriteLog(ex.Message, LogType.Info);
                  trackStreamSizeSucceeded = false;
                }
              }
            }
            // returnOutput and logOutput apply whether or not tw is given.
            if (returnOutput)
              sb.AppendLine(procLog);
            if (logOutput)
              ControllerLog.WriteLog(procLog, LogType.Info);
          }
          // The final total is logged only while size tracking has never failed.
          if (tw != null && trackStreamSizeSucceeded)
          {
            // print the size in GB or MB
            try
            {
              safetyThreshold = ByteSize.FromBytes(totalSize);
              if (safetyThreshold.GigaBytes > 1)
                ControllerLog.WriteLog("Wrote " + ByteSize.FromBytes(totalSize).GigaBytes.ToString("N1") + " GB", LogType.Info);
              else
                ControllerLog.WriteLog("Wrote " + ByteSize.FromBytes(totalSize).MegaBytes.ToString("N1") + " MB", LogType.Info);
            }
            catch(Exception ex)
            {
              ControllerLog.WriteLog("An error occurred while printing the final size of the stream", LogType.Info);
              ControllerLog.WriteLog(ex.Message, LogType.Info);
              trackStreamSizeSucceeded = false;
            }
          }
          // Log the StandardError stream in case the process failed during execution
          errorOutput = errorRead.GetAwaiter().GetResult();
          // Whitespace-only error output is ignored. When returnErrorOutput is set, error text is
          // appended after all of standard output.
          if (errorOutput != null && errorOutput.Trim().Length > 0)
          {
            if (tw != null)
              tw.WriteLine(errorOutput);
            if (returnErrorOutput)
              sb.AppendLine(errorOutput);
            ControllerLog.WriteLog(errorOutput, LogType.Info);
          }
          processRun.WaitForExit();
        }
      }
      catch (Exception ex)
      {
        ControllerLog.WriteLog("There was an error running the process...", LogType.Info);
        ControllerLog.WriteLog("path: " + exePath, LogType.Info);
        ControllerLog.WriteLog("args: " + args, LogType.Info);
        ControllerLog.WriteLog(ex.Message, LogType.Info);
        // With returnOutput false, this line is the only text the caller gets back.
        sb.AppendLine("There was an error running the process. See the log for more details");
      }
      return sb.ToString();
    }

    /// <summary>
    /// Logs the output and does not capture it. The return value is empty unless the run fails, in
    /// which case it holds the error message.
    /// </summary>
    public static string RunProcess(string exePath, string args)
    {
      return RunProcess(exePath, args, null, false, true, false);
    }

    public static string RunProcess(string exePath)
    {
      return RunProcess(exePath, string.Empty);
    }

    /// <summary>
    /// Reads inFile twice: once to count lines for the percentage, then to stream each line into
    /// standard input. An empty file never starts the process and returns an empty string. Unlike
    /// RunProcess, exceptions are not caught here.
    /// </summary>
    public static string PipeInputToProcess(string exePath, string args, string inFile, bool returnOutput, bool logOutput)
    {
      StringBuilder sb = new StringBuilder();

      using (Process processRun = new Process())
      {
        int backupFileLinesCount = 0; // total number of lines in the backup file
        int progressCurrentLine = 0; // track the progress current value
        int stepCounter = 5; // report status of the backup restore every 5% completed
        int stepCounterMin = 0;
        int backupFilePercentageComplete = 0; // calculate this progress to give feedback status on the progress of the current upgrade restore
        using (var sReader = new StreamReader(inFile, Encoding.UTF8))
        {
          while (sReader.EndOfStream == false)
          {
            string line = sReader.ReadLine();
            backupFileLinesCount++;
          }
        }
        if (backupFileLinesCount > 0)
        {
          processRun.StartInfo.FileName = exePath;
          processRun.StartInfo.Arguments = args;
          processRun.StartInfo.UseShellExecute = false;
          processRun.StartInfo.RedirectStandardInput = true;
          processRun.StartInfo.RedirectStandardOutput = true;
          processRun.StartInfo.StandardOutputEncoding = Encoding.UTF8;
          processRun.StartInfo.StandardInputEncoding = Encoding.UTF8;
          processRun.StartInfo.RedirectStandardError = true;
          processRun.StartInfo.CreateNoWindow = true;
          processRun.Start();
          var inputTask = Task.Run(() => {
          using (var sReader = new StreamReader(inFile, Encoding.UTF8))
          {
            while (sReader.EndOfStream == false)
            {
              processRun.StandardInput.WriteLine(sReader.ReadLine());
              progressCurrentLine++;
              backupFilePercentageComplete = progressCurrentLine * 100 / backupFileLinesCount;
              if (backupFilePercentageComplete >= stepCounterMin)
              {
                stepCounterMin = stepCounterMin + stepCounter;
                ControllerLog.WriteLog($"Progress: {backupFilePercentageComplete}% complete", LogType.Info);
              }
            }
            // Closing input tells the tool no more data is coming, so it can finish. Output is
            // read meanwhile on the calling thread.
            processRun.StandardInput.Close();
          }
          });
          while (!processRun.StandardOutput.EndOfStream)
          {
            string procLog = processRun.StandardOutput.ReadLine();
            if (returnOutput)
              sb.AppendLine(procLog);
            if (logOutput)
              ControllerLog.WriteLog(procLog, LogType.Info);
          }
          inputTask.GetAwaiter().GetResult();
          // Log the StandardError stream in case the process failed during execution
          string errorOutput = processRun.StandardError.ReadToEnd();
          if (errorOutput != null && errorOutput.Trim().Length > 0)
          {
            ControllerLog.WriteLog(errorOutput, LogType.Info);
          }
          processRun.WaitForExit();
        }
        else
        {
          ControllerLog.WriteLog("The backup file appears to be empty... did you select the correct file?", LogType.Info);
        }
      }
      return sb.ToString();
    }

    /// <summary>
    /// Reads both streams asynchronously into buffers, waits up to timeout seconds (converted to
    /// milliseconds), then kills the process if it has not exited.
    /// </summary>
    public static string RunAndKillProcess(string exePath, string args, TextWriter tw, bool returnOutput, bool logOutput, int timeout)
    {
      Stopwatch s = new Stopwatch();
      s.Start();

      StringBuilder output = new StringBuilder();
      StringBuilder error = new StringBuilder();
      string outputText, errorText;

      using (Process processRun = new Process())
      {
        processRun.StartInfo.FileName = exePath;
        processRun.StartInfo.Arguments = args;
        processRun.StartInfo.UseShellExecute = false;
        processRun.StartInfo.RedirectStandardOutput = true;
        processRun.StartInfo.StandardOutputEncoding = System.Text.Encoding.UTF8;
        processRun.StartInfo.RedirectStandardError = true;
        processRun.StartInfo.CreateNoWindow = true;
        // Set the output and error handlers
        processRun.OutputDataReceived += (sender, e) => {lock (output) output.AppendLine(e.Data);};
        processRun.ErrorDataReceived += (sender, e) => {lock (error) error.AppendLine(e.Data);};
        // Start process
        processRun.Start();
        // Start async read operation on output stream
        processRun.BeginOutputReadLine();
        // Start async read operation on error stream
        processRun.BeginErrorReadLine();
        // Wait for process to exit for n seconds
        bool soonEnough = processRun.WaitForExit(timeout*1000);
        // After a normal exit, wait again so the async readers finish delivering lines.
        if (soonEnough)
          processRun.WaitForExit();
        lock (output) outputText = output.ToString();
        lock (error) errorText = error.ToString();
        // Print out both cached streams.
        if (tw != null)
        {
          tw.WriteLine("----- begin process standard output -----");
          tw.WriteLine(outputText);
          tw.WriteLine("----- end process standard output -----");
          tw.WriteLine("----- begin process error output -----");
          tw.WriteLine(errorText);
          tw.WriteLine("----- end process error output -----");
        }
        // When tw is set as well, the marker lines go to tw a second time around the log calls.
        if (logOutput == true)
        {
          tw?.WriteLine("----- begin process standard output -----");
          ControllerLog.WriteLog(outputText, LogType.Info);
          tw?.WriteLine("----- end process standard output -----");
          tw?.WriteLine("----- begin process error output -----");
          ControllerLog.WriteLog(errorText, LogType.Info);
          tw?.WriteLine("----- end process error output -----");
        }

        // Output is written and logged before the kill, so it holds only what arrived within the
        // timeout.
        if (soonEnough != true)
        {
          ControllerLog.WriteLog("Process didn't exit on its own. killing now...", LogType.Info);
          processRun.Kill();
        }
      }

      return outputText;
    }
  }

  /// <summary>
  /// Append-only install log under the common application data folder.
  /// </summary>
  public static class SetupLog
  {
    public static string _logFile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\CyvoTro ADConnector\\logs\\install_log.txt";
    /// <summary>
    /// Creates the folder and an empty file when missing. An existing file is left untouched.
    /// </summary>
    public static void New()
    {
      if (!File.Exists(_logFile))
      {
        FileInfo fi = new FileInfo(_logFile);
        if (!Directory.Exists(fi.DirectoryName))
        {
          Directory.CreateDirectory(fi.DirectoryName);
        }

        // The handle is disposed at once so File.AppendText can open the file afterwards.
        using (var fs = File.Create(_logFile))
        {}
      }
    }

    public static void Write(string message)
    {
      // Runs on every write, so a deleted log file or folder is recreated.
      New();
      string EventTime = GenerateDateTimeString(DateTime.Now, false);
      var line = EventTime + ": " + message;
      using (StreamWriter sw = File.AppendText(_logFile))
      {
        sw.WriteLine(line);
      }
    }

    /// <summary>
    /// log true gives year-month-day_hhmmss with no colons. log false gives year/month/day
    /// hh:mm:ss. Hours are 24-hour, taken from dt.Hour.
    /// </summary>
    static string GenerateDateTimeString(DateTime dt, Boolean log)
    {
      string dateTimeString = string.Empty;

      try
      {
        int year = dt.Year;
        string month = FormatDateTime(dt.Month);
        string day = FormatDateTime(dt.Day);
        string hour = FormatDateTime(dt.Hour);
        string minute = FormatDateTime(dt.Minute);
        string second = FormatDateTime(dt.Second);

        if (log)
        {
          // logfile needs to close to 8.3 path since it contains lots of colons
          dateTimeString = $"{year}-{month}-{day}_{hour}{minute}{second}";
        }
        else
        {
          dateTimeString = $"{year}/{month}/{day} {hour}:{minute}:{second}";
        }
      }
      catch (Exception ex)
      {
        // A failure is written to this same log, and an empty string is returned.
        Write(ex.ToString());
      }
      return dateTimeString;
    }

    /// <summary>
    /// Pads single digits with a leading zero: 7 → "07", 12 → "12".
    /// </summary>
    static string FormatDateTime(int item)
    {
      string dtItem = item.ToString();
      try
      {
        if (dtItem.Length == 1)
          dtItem = "0" + dtItem;
      }
      catch (Exception ex)
      {
        Write(ex.ToString());
      }
      return dtItem;
    }
  }
}
