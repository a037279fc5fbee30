/*
 * Picks a random day of month, hour and minute, writes them into an update tool's registry
 * scheduler settings and task entry, reloads the scheduler, then rewrites the RunOn and RunAt
 * lines of the install's default.reg and copies that file to Start.reg. Main's call order matters:
 * SetTvsuScheduler fills the day, hour, minute and newRunAtTime fields that SetScheduler and
 * UpdateDefaultReg read, and UpdateDefaultReg sets installDir for UpdateStartReg. Each step writes
 * progress or a caught exception message to one shared log writer, which CleanUp flushes and
 * closes last.
 */
using System;
using System.IO;
using Microsoft.Win32;


namespace RandomizeSetting
{
    public class ApplyPatchSU
    {
        /// <summary>
        /// Created in the working directory when the object is built and shared by every step; it
        /// is closed only in CleanUp.
        /// </summary>
        StreamWriter sw = new StreamWriter("SetSchedulerSU.txt");
        private readonly string schedulerTask = @"SOFTWARE\Evritra\Scheduler\Tasks\System Update";
        private readonly string systemUpdate = @"SOFTWARE\Evritra\System Update";
        private readonly string scheduler = @"SOFTWARE\Evritra\System Update\Preferences\UserSettings\Scheduler";
        private static readonly Random random = new Random();
        /// <summary>
        /// Defaults stay in effect until SetTvsuScheduler replaces them.
        /// </summary>
        private int day = 1;
        private int hour = 11;
        private int minute = 0;
        private string newRunAtTime = "11:00";
        /// <summary>
        /// Stays empty if UpdateDefaultReg never reads it, and Path.Combine then leaves
        /// default\default.reg relative to the working directory in UpdateStartReg.
        /// </summary>
        private string installDir = string.Empty;

        [STAThread]
        public static void Main(string[] args)
        {
            var ASU = new ApplyPatchSU();
            ASU.SetTvsuScheduler();
            ASU.SetScheduler();            
            ASU.UpdateDefaultReg();
            ASU.UpdateStartReg();
            ASU.CleanUp();
        }

        private void CleanUp()
        {
            // Runs last so every log line written by the earlier steps reaches the file.
            if (sw != null)
            {
                sw.Flush();
                sw.Close();
            }
        }

        private void UpdateDefaultReg()
        {
            try
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey(systemUpdate);
                if (key != null)
                {
                    // A value that is not a string throws here and is logged by the catch below.
                    installDir = (string)key.GetValue("InstallationDir");
                    key.Close();
                    if (installDir == null || installDir.Length == 0)
                    {
                        // Used when the registry value is missing or empty.
                        installDir = @"C:\Program Files\Evritra\System Update\";
                    }

                    if (File.Exists(Path.Combine(installDir, @"default\default.reg")))
                    {
                        using (StreamReader sr = new StreamReader(Path.Combine(installDir, @"default\default.reg")))
                        using (StreamWriter sw2 = new StreamWriter(Path.Combine(installDir, @"default\default_back.reg")))
                        {
                            string data = string.Empty;
                            string line = string.Empty;
                            // Rebuilds the whole file in memory with CRLF line endings, replacing
                            // any line whose trimmed text starts with the quoted RunOn or RunAt
                            // name; replaced lines lose their indentation.
                            while (sr.Peek() >= 0)
                            {
                                line = sr.ReadLine();
                                if (line.Trim().StartsWith("\"RunOn\""))
                                {
                                    // With day 7 this line becomes "RunOn"="7".
                                    data = data + "\"RunOn\"=\""+day.ToString()+"\"\r\n";
                                }
                                else if (line.Trim().StartsWith("\"RunAt\""))
                                {
                                    data = data + "\"RunAt\"=\"" + newRunAtTime + "\"\r\n";
                                }
                                else
                                {
                                    data = data + line + "\r\n";
                                }
                            }

                            // The new content goes to a temporary file first, then replaces
                            // default.reg below and the temporary copy is removed.
                            sw2.Write(data);
                            sw2.Flush();
                            sw2.Close();
                            sr.Close();
                        }

                        File.Delete(Path.Combine(installDir, @"default\default.reg"));

                        File.Copy(Path.Combine(installDir, @"default\default_back.reg"), Path.Combine(installDir, @"default\default.reg"), true);
                        File.Delete(Path.Combine(installDir, @"default\default_back.reg"));

                        sw.WriteLine("The default.reg has been updated");
                    }
                }
            }
            catch (Exception e)
            {
                sw.WriteLine("An error is occurred when updating default.reg, error message: " + e.Message);
            }
        }

        private void UpdateStartReg()
        {
            // Has no try block, so a failed copy is not logged here.
            if (File.Exists(Path.Combine(installDir, @"default\default.reg")))
            {
                File.Copy(Path.Combine(installDir, @"default\default.reg"), Path.Combine(installDir, "Start.reg"), true);
                sw.WriteLine("The start.reg has been updated");
            }
        }

        /// <summary>
        /// Random.Next excludes its upper bound, so hour is 1 to 22, minute 1 to 58, and an unknown
        /// type returns 0.
        /// </summary>
        private int RandomGenerator(string type)
        {
            int value = 0;

            if (type == "day")
            {
                // This local shadows the day field; it holds today's day of month, not the chosen
                // one.
                int day = DateTime.Today.Day;
                // Days 1 to 24 pick a later day up to 27, for example the 10th gives 11 to 27;
                // days 25 to 28 give 2 to 23; days 29 to 31 give 2 to 27.
                if (day >= 1 && day < 25)
                    value = random.Next(day + 1, 28);
                else if (day >= 25 && day <= 28)
                    value = random.Next(2, 24);
                else if (day > 28 && day <= 31)
                    value = random.Next(2, 28);
            }
            else if (type == "hour")
            {
                value = random.Next(1, 23);
            }
            else if (type == "minute")
            {
                value = random.Next(1, 59);
            }

            return value;
        }

        private void SetTvsuScheduler()
        {
            RegistryKey keyScheduler = null;
            try
            {
                day = RandomGenerator("day");
                hour = RandomGenerator("hour");
                minute = RandomGenerator("minute");
                // Only the minute is zero-padded, so hour 9 and minute 5 give "9:05".
                if (minute.ToString().Length < 2)
                    newRunAtTime = (hour.ToString() + ":0" + minute.ToString());
                else
                    newRunAtTime = (hour.ToString() + ":" + minute.ToString());

                // If the key is missing OpenSubKey returns null, the SetValue call throws, and the
                // catch logs the error.
                keyScheduler = Registry.LocalMachine.OpenSubKey(scheduler, true);
                // Both values are stored as strings here, unlike the integer values SetScheduler
                // writes to the task key.
                keyScheduler.SetValue("RunOn", day.ToString());
                keyScheduler.SetValue("RunAt", newRunAtTime);
                sw.WriteLine("The random day is: " + day.ToString() + " , the random hour is: " + hour.ToString() + " , the random minute is: " + minute.ToString());
            }
            catch (Exception e)
            {
                sw.WriteLine("An error is occurred when setting scheduler, error message:  " + e.Message);
            }
            finally
            {
                if (keyScheduler != null)
                    keyScheduler.Close();
            }
        }

        private void SetScheduler()
        {
            RegistryKey keyScheduler = null;
            try
            {
                keyScheduler = Registry.LocalMachine.OpenSubKey(schedulerTask, true);
                // Integer values are stored as DWORD entries.
                keyScheduler.SetValue("Mode", 8);
                keyScheduler.SetValue("DayOfMonth", day);
                keyScheduler.SetValue("Hour", hour);
                keyScheduler.SetValue("Minute", minute);
                // Flushed before the reload program runs so it reads the new values.
                keyScheduler.Flush();

                string reloadschedPath = @"Common Files\Evritra\Scheduler\reloadsched.exe";
                reloadschedPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), reloadschedPath);
                var process = new System.Diagnostics.Process();
                process.StartInfo.FileName = reloadschedPath;
                process.Start();
                // Blocks until the reload program exits; if it cannot start, the registry values
                // set above remain and the error is logged.
                process.WaitForExit();
                sw.WriteLine("The registry entries of scheduler have been updated with day = " + day.ToString() + " hour = " + hour.ToString() + " minute = " + minute.ToString());
            }
            catch (Exception e)
            {
                sw.WriteLine("An error is occurred when setting scheduler, error message:  " + e.Message);
            }
            finally
            {
                if (keyScheduler != null)
                    keyScheduler.Close();
            }
            
        }

    }
}
