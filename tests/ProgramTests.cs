/*
 * These tests check how the program sets PnPCapabilities on network adapter registry keys, using
 * Mono's file-backed registry. Each run wipes the device class tree, seeds five instance keys and
 * calls the program's entry point in this process with output captured. The tests then reopen the
 * keys and compare the values. The error test instead starts a separate mono process whose
 * registry path points at an ordinary file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

namespace F5521NDISSS.Tests
{
    // Starts the program as a user does, against Mono's registry kept in a temporary folder.
    public class ProgramTests
    {
        const string ClassKey = "SYSTEM\\CurrentControlSet\\Control\\Class";
        const string NetClass = "{4D36E972-E325-11CE-BFC1-08002BE10318}";
        const string OtherClass = "{4D36E96C-E325-11CE-BFC1-08002BE10318}";
        const string Adapter = "F5521gw Mobile Broadband Network Adapter (NDIS 5)";
        /// <summary>
        /// The variant has text before and after the adapter name, so the disable test expects a
        /// description that only contains the name to match too.
        /// </summary>
        const string Variant = "Second " + Adapter + " #2";

        static ProgramTests()
        {
            // Mono reads this once per process, so it is set before the first registry call.
            var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", folder);
        }

        /// <summary>
        /// The key is created even when driverDesc is null, which gives an instance with no
        /// DriverDesc value at all.
        /// </summary>
        static void Seed(string classGuid, string instance, string driverDesc)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(ClassKey + "\\" + classGuid + "\\" + instance))
            {
                if (driverDesc != null)
                    key.SetValue("DriverDesc", driverDesc);
            }
        }

        // Opens the key anew, so that it shows what the program wrote.
        static object PnPCapabilities(string classGuid, string instance)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(ClassKey + "\\" + classGuid + "\\" + instance))
            {
                // A missing value comes back as null, so the kind is checked only when there is
                // one; null means the program never touched this key.
                var value = key.GetValue("PnPCapabilities");
                if (value != null)
                    Assert.Equal(RegistryValueKind.DWord, key.GetValueKind("PnPCapabilities"));
                return value;
            }
        }

        static string Run(params string[] args)
        {
            // Passing false means a missing tree raises no error on the first run; later runs
            // start again from the same five seeded keys.
            Registry.LocalMachine.DeleteSubKeyTree(ClassKey, false);
            Seed(NetClass, "0000", Adapter);
            Seed(NetClass, "0001", Variant);
            Seed(NetClass, "0002", "Other Network Adapter");
            Seed(NetClass, "0003", null);
            Seed(OtherClass, "0000", Adapter);
            var original = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // Main is static, so the target is null, and the array passed as one argument
                // becomes Main's string[] parameter.
                Assembly.Load("F5521NDISSS").EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                // The console is restored in finally, so a throwing entry point cannot leave later
                // tests writing into this test's buffer.
                Console.SetOut(original);
            }
            return output.ToString();
        }

        [Fact]
        public void DisableWrites56ToEveryMatchingAdapterOnly()
        {
            var output = Run("-disable");

            Assert.Contains("DisalbeSS for " + Adapter + "... Done!", output);
            Assert.Contains("DisalbeSS for " + Variant + "... Done!", output);
            Assert.Equal(56, PnPCapabilities(NetClass, "0000"));
            Assert.Equal(56, PnPCapabilities(NetClass, "0001"));
            // Keys with another description, with no description, or under another class are
            // expected to stay unchanged.
            Assert.Null(PnPCapabilities(NetClass, "0002"));
            Assert.Null(PnPCapabilities(NetClass, "0003"));
            Assert.Null(PnPCapabilities(OtherClass, "0000"));
        }

        [Fact]
        public void NoArgumentOrAnyOtherArgumentEnables()
        {
            // The second case shows that the argument match is case-sensitive, since "-DISABLE"
            // enables.
            foreach (var args in new[] { new string[0], new[] { "-DISABLE" } })
            {
                var output = Run(args);

                Assert.Contains("EnableSS for " + Adapter + "... Done!", output);
                Assert.Equal(48, PnPCapabilities(NetClass, "0000"));
            }
        }

        [Fact]
        public void UnusableRegistryPrintsErrorAndChangesNothing()
        {
            // A child process is needed because this process has already fixed its registry folder
            // in the static constructor.
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "not a registry");
            var start = new ProcessStartInfo("mono", "\"" + Assembly.Load("F5521NDISSS").Location + "\" -disable")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = file;
            using (var process = Process.Start(start))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                Assert.StartsWith("ERROR: Failed one of the registry entries: System.IO.IOException", output);
                Assert.DoesNotContain("Done!", output);
                // The file is still readable as the same text, which shows that the failed run
                // wrote nothing to it.
                Assert.Equal("not a registry", File.ReadAllText(file));
            }
        }
    }
}
