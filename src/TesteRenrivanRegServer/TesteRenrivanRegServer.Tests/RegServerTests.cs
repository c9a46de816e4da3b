/*
 * Runs the phiregserver tool as a child process against a DcomServer executable and checks both
 * its console output and the class-registry keys it writes or deletes. A static constructor points
 * the registry at a fresh temp directory and makes a copy of /bin/false that carries the server's
 * config, so registering or unregistering that copy fails with exit code 1. Run captures the
 * tool's standard output, and Value reads one registry value back, or null when the key is absent.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace MelroLor.Tests
{
    public class RegServerTests
    {
        const String Key = "CLSID\\{3F2504E0-4F89-11D3-9A0C-0305E82C3301}";
        const String Usage = "Usage: phiregserver.exe [/r | /u] exeName";
        const String ConfigError = "===== Error to read .config file =====";
        static readonly String Dir = AppDomain.CurrentDomain.BaseDirectory;
        static readonly String Server = Path.Combine(Dir, "DcomServer.exe");
        /// <summary>
        /// A new GUID per run keeps this copy from clashing with a leftover file from an earlier
        /// run.
        /// </summary>
        static readonly String FailingServer = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".exe");

        static RegServerTests()
        {
            // Processes started by Run inherit this variable, so the tool and these tests use the
            // same new registry directory.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
            Registry.ClassesRoot.CreateSubKey("CLSID").Dispose();
            // /bin/false exits with status 1, the code the failure messages below expect; the
            // copied config lets the tool read settings for it.
            File.Copy("/bin/false", FailingServer);
            File.Copy(Server + ".config", FailingServer + ".config");
        }

        static String Run(params String[] args)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(Dir, "phiregserver.exe"), String.Join(" ", args));
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            using (Process proc = Process.Start(startInfo))
            {
                // ReadToEnd returns only once the tool closes its output, so the text is complete.
                return proc.StandardOutput.ReadToEnd();
            }
        }

        static Object Value(String path, String name)
        {
            using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(path))
            {
                // A missing key gives null instead of throwing, which the Assert.Null checks rely
                // on.
                return key?.GetValue(name);
            }
        }

        [Fact]
        public void RegisterWritesTheServerKey()
        {
            Assert.Contains(FailingServer + " failed to register, exit code 1!", Run("/r", FailingServer));
            // A failed registration must leave no key behind.
            Assert.Null(Value(Key, ""));

            String output = Run("/r", Server);

            Assert.Contains("DcomServer -RegServer", output);
            Assert.Contains(Server + " registered successfully!", output);
            Assert.Equal("DcomServer", Value(Key, ""));
            // Substring(6) drops the six-character "CLSID\" prefix, leaving the braced CLSID as
            // the expected AppID.
            Assert.Equal(Key.Substring(6), Value(Key, "AppID"));
            Assert.Equal(Server, Value(Key + "\\LocalServer32", ""));
            Assert.Equal("DcomServer.Server.1", Value(Key + "\\ProgID", ""));
            Assert.Equal("DcomServer.Server", Value(Key + "\\VersionIndependentProgID", ""));
        }

        [Fact]
        public void UnregisterDeletesTheServerKey()
        {
            // Registering first means this test does not depend on the order tests run in.
            Run("/r", Server);
            Assert.Contains(FailingServer + " failed to unregister, exit code 1!", Run("/u", FailingServer));
            Assert.Equal("DcomServer", Value(Key, ""));

            String output = Run("/u", Server);

            Assert.Contains("DcomServer -UnRegServer", output);
            Assert.Contains(Server + " unregistered successfully!", output);
            Assert.Null(Value(Key, ""));
            // Unregistering a server whose key is already gone still reports success.
            Assert.Contains(Server + " unregistered successfully!", Run("/u", Server));
        }

        [Fact]
        public void WrongUsePrintsTheUsage()
        {
            Assert.StartsWith("=====", Run());
            Assert.Contains(Usage, Run("/x", Server));
            // Missing.exe has no config file, so the tool prints the config error, a blank line,
            // then another banner.
            Assert.Contains(ConfigError + "\n\n=====", Run("/r", Path.Combine(Dir, "Missing.exe")));

            String empty = Path.GetTempFileName();
            File.WriteAllText(empty + ".config", "<configuration><appSettings><add key=\"ServerName\" value=\"\" />"
                + "<add key=\"ClsidApp\" value=\"\" /><add key=\"CurrServerProgID\" value=\"\" />"
                + "<add key=\"ServerProgID\" value=\"\" /></appSettings></configuration>");
            // The config parses, so there is no config error, yet the empty settings still lead to
            // the usage text.
            String emptyOutput = Run("/r", empty);
            Assert.DoesNotContain(ConfigError, emptyOutput);
            Assert.Contains(Usage, emptyOutput);
        }
    }
}
