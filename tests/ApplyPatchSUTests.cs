/*
 * Runs the built ApplyPatchSU.exe under mono against a temporary folder laid out by a bash script.
 * It then checks what the program left behind: values in Mono's file-backed registry, default.reg
 * and Start.reg in the install folder, the SetSchedulerSU.txt log and the reload program's output.
 * Each test calls Run once, which fills the shared fields, and compares results with the day, hour
 * and minute read back from the log, since the program draws them at random.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace RandomizeSetting.Tests
{
    public class ApplyPatchSUTests : IDisposable
    {
        const string Settings = "system update/preferences/usersettings/scheduler", Task = "scheduler/tasks/system update";
        static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        /// <summary>
        /// A fresh folder per test, since xUnit makes a new class instance for each test, so runs
        /// never share files.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "ApplyPatchSU-" + Guid.NewGuid().ToString("N"));
        string output, defaultReg;
        string[] log;
        int day, hour, minute;

        public void Dispose()
        {
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
        }

        /// <summary>
        /// Mono keeps each registry key as a folder holding a values.xml file.
        /// </summary>
        string RegistryDir(string key) => Path.Combine(dir, "registry/LocalMachine/software/evritra", key);
        string InstallFile(string name) => File.ReadAllText(Path.Combine(dir, "System Update", name));

        // Type and data of a value as Mono's registry saved it, e.g. "int 8".
        string Value(string key, string name)
        {
            // Single throws if the value is missing or appears twice, failing the test.
            var value = XDocument.Load(Path.Combine(RegistryDir(key), "values.xml")).Root.Elements().Single(e => (string)e.Attribute("name") == name);
            return value.Attribute("type").Value + " " + value.Value;
        }

        // Lays out the stand-in machine with stubs/start.sh, lets the test change it, then runs the
        // program as its users do: under mono, no arguments, in its own working folder.
        void Run(Action change = null)
        {
            // The layout step finishes before defaultReg is read, so defaultReg holds the file as
            // laid out, before any change or run.
            Process.Start("bash", "\"" + Root + "/stubs/start.sh\" \"" + dir + "\" layout").WaitForExit();
            defaultReg = InstallFile(@"default/default.reg");
            change?.Invoke();
            var start = new ProcessStartInfo("mono", "\"" + Root + "/src/bin/Debug/net48/ApplyPatchSU.exe\"")
            {
                UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = dir
            };
            // Points Mono's registry at the temporary tree; MONO_IOMAP=all lets the program's
            // Windows-style paths differ in case and separators from the files on disk.
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(dir, "registry");
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var process = Process.Start(start))
            {
                // Reading stdout to the end before WaitForExit keeps the child from blocking on a
                // full pipe.
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
            }
            log = File.ReadAllLines(Path.Combine(dir, "SetSchedulerSU.txt"));
            // Accepts either log form ('is:' or '='); since '.' stops at newlines, all three
            // numbers must sit on one line, e.g. 'The random day is: 12 , the random hour is: 7 ,
            // the random minute is: 30' gives 12, 7, 30.
            var drawn = Regex.Match(string.Join("\n", log), @"day (?:is:|=) (\d+).*hour (?:is:|=) (\d+).*minute (?:is:|=) (\d+)");
            day = int.Parse(drawn.Groups[1].Value);
            hour = int.Parse(drawn.Groups[2].Value);
            minute = int.Parse(drawn.Groups[3].Value);
        }

        [Fact]
        public void Job1_StoresTheNewScheduleInSystemUpdateSettings()
        {
            Run();
            Assert.Equal("string " + day, Value(Settings, "RunOn"));
            // Hour unpadded, minute padded to two digits: hour 7, minute 5 gives '7:05'.
            Assert.Equal("string " + hour + ":" + minute.ToString("00"), Value(Settings, "RunAt"));
        }

        [Fact]
        public void Job2_WritesTheTaskThenReloadsTheScheduler()
        {
            Run();
            Assert.Equal(new[] { "int 8", "int " + day, "int " + hour, "int " + minute },
                new[] { "Mode", "DayOfMonth", "Hour", "Minute" }.Select(name => Value(Task, name)));
            // The reload program prints each task it reads, so this line shows it ran after the
            // values were written.
            Assert.Contains("Mode = 8 DayOfMonth = " + day + " Hour = " + hour + " Minute = " + minute, output);
        }

        [Fact]
        public void Job3_RewritesRunOnAndRunAtInDefaultReg()
        {
            Run();
            // The expected text also drops the two-space indent before RunAt.
            Assert.Equal(defaultReg.Replace("\"RunOn\"=\"1\"", "\"RunOn\"=\"" + day + "\"")
                .Replace("  \"RunAt\"=\"11:00\"", "\"RunAt\"=\"" + hour + ":" + minute.ToString("00") + "\""), InstallFile(@"default/default.reg"));
            Assert.False(File.Exists(Path.Combine(dir, "System Update/default/default_back.reg")));
        }

        [Fact]
        public void Job4_CopiesTheNewDefaultRegToStartReg()
        {
            Run();
            Assert.Equal(InstallFile(@"default/default.reg"), InstallFile("Start.reg"));
        }

        [Fact]
        public void Job5_LogsOneLinePerStep()
        {
            Run();
            Assert.Equal(new[]
            {
                "The random day is: " + day + " , the random hour is: " + hour + " , the random minute is: " + minute,
                "The registry entries of scheduler have been updated with day = " + day + " hour = " + hour + " minute = " + minute,
                "The default.reg has been updated",
                "The start.reg has been updated"
            }, log);
        }

        [Fact]
        public void RandomGenerator_DrawsEveryValueOfItsRangeAndNoOther()
        {
            // Skips the constructor, so RandomGenerator is tested without any state a constructor
            // would set.
            var program = FormatterServices.GetUninitializedObject(typeof(ApplyPatchSU));
            var generator = typeof(ApplyPatchSU).GetMethod("RandomGenerator", BindingFlags.NonPublic | BindingFlags.Instance);
            int today = DateTime.Today.Day;
            // Expected day range depends on today: on day 10 it is 11 to 27, on day 25 or 26 it is
            // 2 to 23, on day 29 or later 2 to 27.
            foreach (var range in new[] { Tuple.Create("day", today < 25 ? today + 1 : 2, today < 25 || today > 28 ? 27 : 23),
                Tuple.Create("hour", 1, 22), Tuple.Create("minute", 1, 58) })
            {
                // 3000 draws make it near certain that every value of a range of at most 58
                // appears.
                var drawn = Enumerable.Range(0, 3000).Select(i => (int)generator.Invoke(program, new object[] { range.Item1 })).Distinct().OrderBy(v => v);
                Assert.Equal(Enumerable.Range(range.Item2, range.Item3 - range.Item2 + 1), drawn);
            }
        }

        /// <summary>
        /// step is the log line expected to hold the error.
        /// </summary>
        [Theory]
        [InlineData(0, "registry/LocalMachine/software/evritra/" + Settings)]
        [InlineData(1, "registry/LocalMachine/software/evritra/" + Task)]
        [InlineData(1, "Common Files")]
        public void MissingKeyOrReloadsched_IsLoggedAndTheRunGoesOn(int step, string missing)
        {
            Run(() => Directory.Delete(Path.Combine(dir, missing), true));
            Assert.StartsWith("An error is occurred when setting scheduler, error message: ", log[step]);
            // Start.reg is still reported, so the run carried on past the failed step.
            Assert.Equal("The start.reg has been updated", log[3]);
            if (missing == "Common Files")
                Assert.Equal("int " + minute, Value(Task, "Minute"));
        }

        [Theory]
        [InlineData("system update")]
        [InlineData("system update/values.xml")]
        public void MissingSystemUpdateKeyOrInstallationDir_LeavesTheInstallFolderAlone(string missing)
        {
            Run(() =>
            {
                // An empty values.xml keeps the key but removes its values.
                if (missing.EndsWith(".xml")) File.WriteAllText(RegistryDir(missing), "<values>\n</values>\n");
                else Directory.Delete(RegistryDir(missing), true);
            });
            Assert.DoesNotContain(log, line => line.Contains(".reg"));
            Assert.Equal(defaultReg, InstallFile(@"default/default.reg"));
            Assert.False(File.Exists(Path.Combine(dir, "System Update/Start.reg")));
        }
    }
}
