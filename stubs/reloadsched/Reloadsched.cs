// Stand-in for the Scheduler's reloadsched.exe, which SetScheduler starts after writing the task.
// It reads every task under HKLM\SOFTWARE\Evritra\Scheduler\Tasks and prints the schedule it loads.
using System;
using Microsoft.Win32;

namespace Reloadsched
{
    public class Reloadsched
    {
        public static void Main()
        {
            RegistryKey tasks = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Evritra\Scheduler\Tasks");
            foreach (string name in tasks.GetSubKeyNames())
            {
                RegistryKey task = tasks.OpenSubKey(name);
                Console.WriteLine("Loaded task " + name + ": Mode = " + task.GetValue("Mode") + " DayOfMonth = " + task.GetValue("DayOfMonth")
                    + " Hour = " + task.GetValue("Hour") + " Minute = " + task.GetValue("Minute"));
                task.Close();
            }
            tasks.Close();
        }
    }
}
