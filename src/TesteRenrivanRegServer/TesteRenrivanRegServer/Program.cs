/*
 * Registers or unregisters an out-of-process COM server by running the given exe with -RegServer
 * or -UnRegServer and then writing or deleting its CLSID entry under HKEY_CLASSES_ROOT. Main first
 * has ReadServerConfig load the IDs and names from the exe's own .config file into static fields,
 * then starts the child process. The registry is changed only after the child process exits with
 * code 0. Bad arguments or an unreadable config end with the usage text.
 */
using System;
using System.Diagnostics;
using System.Configuration;
using Microsoft.Win32;

namespace MelroLor
{
    class Program
    {
        /// <summary>
        /// Set by ReadServerConfig and read by Main, so they hold valid values only after that call
        /// has returned true.
        /// </summary>
        static String AppName;
        static String AppID;
        static String ProgID;
        static String VersionIndependentProgID;
        static String FilePath;

        static void Main(string[] args)
        {
            // Stays false only when there are exactly two arguments, the config loads and the
            // option is "/r" or "/u".
            Boolean incorrectArgs = args.Length != 2;

            if (args.Length == 2)
            {
                String opt = args[0];
                String exeName = args[1];

                // The config is read before anything runs, so a bad config never starts the child
                // process.
                incorrectArgs = !ReadServerConfig(exeName);

                if (!incorrectArgs)
                {
                    Process proc = new Process();
                    ProcessStartInfo startInfo = new ProcessStartInfo();

                    startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    startInfo.CreateNoWindow = true;
                    startInfo.UseShellExecute = false;
                    startInfo.RedirectStandardOutput = true;
                    startInfo.FileName = exeName;

                    // Opened writable because both branches change subkeys of CLSID.
                    RegistryKey clsidKey = Registry.ClassesRoot.OpenSubKey("CLSID", true);

                    if (opt == "/r")
                    {
                        startInfo.Arguments = "-RegServer";

                        proc.StartInfo = startInfo;
                        proc.Start();

                        // Reading all output before WaitForExit keeps the child from blocking on a
                        // full output pipe while this process waits for it.
                        string Output = proc.StandardOutput.ReadToEnd();

                        proc.WaitForExit();

                        // A nonzero exit code returns before any registry change, so a failed
                        // registration leaves CLSID untouched.
                        if (proc.ExitCode != 0)
                        {
                            Console.WriteLine(Output);
                            Console.WriteLine("{0} failed to register, exit code {1}!", exeName, proc.ExitCode);
                            return;
                        }

                        // The subkey is named by the ClsidApp setting, and AppID is also stored as
                        // a value inside it.
                        RegistryKey newKey = clsidKey.CreateSubKey(AppID);
                        newKey.SetValue("", AppName);
                        newKey.SetValue("AppID", AppID);
                        newKey.CreateSubKey("LocalServer32").SetValue("", FilePath);
                        newKey.CreateSubKey("ProgID").SetValue("", ProgID);
                        newKey.CreateSubKey("VersionIndependentProgID").SetValue("", VersionIndependentProgID);
                        
                        Console.WriteLine(Output);
                        Console.WriteLine("{0} registered successfully!", exeName);
                    }
                    else if (opt == "/u")
                    {
                        startInfo.Arguments = "-UnRegServer";

                        proc.StartInfo = startInfo;
                        proc.Start();

                        string Output = proc.StandardOutput.ReadToEnd();

                        proc.WaitForExit();

                        if (proc.ExitCode != 0)
                        {
                            Console.WriteLine(Output);
                            Console.WriteLine("{0} failed to unregister, exit code {1}!", exeName, proc.ExitCode);
                            return;
                        }

                        // Passing false means an AppID key that is already missing throws no
                        // exception.
                        clsidKey.DeleteSubKeyTree(AppID, false);

                        Console.WriteLine(Output);
                        Console.WriteLine("{0} unregistered successfully!", exeName);
                    }
                    else
                    {
                        incorrectArgs = true;
                    }
                }
            }
            
            if(incorrectArgs)
            {
                Console.WriteLine("===== RenrivanSystems DCOM Server Register =====\n");
                Console.WriteLine("Usage: phiregserver.exe [/r | /u] exeName");
                Console.WriteLine("/r: Register the specified exe");
                Console.WriteLine("/u: Unregister the specified exe");
                Console.WriteLine("exeName: EXE file that will be registered or unregistered");
            }
        }

        /// <summary>
        /// A missing appSettings key makes its Value access throw, and the catch turns that into
        /// false.
        /// </summary>
        static Boolean ReadServerConfig(String exeName)
        {
            try
            {
                ExeConfigurationFileMap configMap = new ExeConfigurationFileMap();
                configMap.ExeConfigFilename = exeName + ".config";

                Configuration conf = ConfigurationManager.OpenMappedExeConfiguration(configMap, ConfigurationUserLevel.None);

                // Strips the final extension from the config path, e.g. "C:\srv\app.exe.config"
                // becomes "C:\srv\app.exe", which is stored as the LocalServer32 path.
                FilePath = conf.FilePath.Substring(0, conf.FilePath.LastIndexOf('.'));
                AppName = conf.AppSettings.Settings["ServerName"].Value;
                AppID = conf.AppSettings.Settings["ClsidApp"].Value;
                ProgID = conf.AppSettings.Settings["CurrServerProgID"].Value;
                VersionIndependentProgID = conf.AppSettings.Settings["ServerProgID"].Value;

                // All four settings must be present and non-empty. The path taken from the config
                // is not checked here.
                return !String.IsNullOrEmpty(AppName) && !String.IsNullOrEmpty(AppID)
                        && !String.IsNullOrEmpty(ProgID) && !String.IsNullOrEmpty(VersionIndependentProgID);
            }
            catch (System.Exception)
            {
                // The caller also prints the usage text after this message, because false sets
                // incorrectArgs.
                Console.WriteLine("===== Error to read .config file =====\n");
                return false;
            }
        }
    }
}
