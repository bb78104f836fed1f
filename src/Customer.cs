using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;

using Microsoft.Win32;

namespace Evsalin.Client.Install.CustomActions
{
    internal class Program
    {
        static void Main(string[] args)
        {
            bool waitForEnter = false;
            try
            {  
                    Console.WriteLine("Starting");
                    if (args != null && args.Length > 0)
                    {
                        string argsFound = null;
                        // Each argument that matches runs its action again. Two "Install"
                        // arguments copy the plugin twice.
                        foreach (string s in args)
                        {
                            argsFound += s;
                            if (s.Contains("show"))
                            {
                                waitForEnter = true;
                            }
                            // The match is case-sensitive, so "Uninstall" does not contain
                            // "Install" and reaches the else branch. An argument containing both
                            // words would run the install branch only.
                            if (s.Contains("Install"))
                            {
                                string location = null;
                                // Every argument that contains neither "Install" nor "show" is
                                // joined with single spaces, so an install path split across
                                // several arguments is put back together.
                                for (int i = 0; i < args.Length; i++)
                                {
                                    if (!(args[i].Contains("Install") || args[i].Contains("show")))
                                    {
                                        location = location == null ? args[i] : location + " " + args[i];
                                    }
                                }
                                Console.WriteLine("Installing " + location);
                                new SetupClientCustomActions().Commit(location);
                                Console.WriteLine("Installing complete" + location);
                            }
                            else if (s.Contains("Uninstall"))
                            {
                                Console.WriteLine("Uninstalling");
                                new SetupClientCustomActions().Uninstall();
                                Console.WriteLine("Uninstalling complete");
                            }
                        }
                        Console.WriteLine("Args: " + args.Length + argsFound);
                    }
                    Console.WriteLine("Ending, press enter to quit");                
            }
            catch (Exception e)
            {
                // Only the stack trace is written, without the exception message.
                Console.WriteLine("Exception: " + e.StackTrace);
            }
            finally
            {
                // Only an argument containing "show" makes the program wait for Enter, so an
                // installer that runs it without that argument is never left waiting.
                if (waitForEnter)
                {
                    Console.ReadLine();
                }
            }
        }
    }

    class SetupClientCustomActions
    {
        private const string PLUGIN_FILENAME = "npwimob.dll";

        public SetupClientCustomActions()
        {
            // No work done in constructor
        }

        /// <summary>
        /// Called during Install. Copies the plugin DLL into the Mozilla plugin directories
        /// </summary>
        /// <param name="sourceLocation">Location containing our DLL</param>
        public void Commit(string sourceLocation)
        {
            // Failures are only traced and never rethrown, so an install step that fails does not
            // stop the caller.
            try
            {
                InstallMozillaPlugin(sourceLocation);
            }
            catch (Exception exception)
            {
                Trace.WriteLine("Unable to install Mozilla Plugin ->" + exception.Message);
            }

        }

        /// <summary>
        /// Called during Uninstall. Removes the plugin DLL from the Mozilla plugin directories
        /// </summary>
        public void Uninstall()
        {
            // Like Commit, failures here are traced and swallowed.
            try
            {
                UninstallMozillaPlugin();
            }
            catch (Exception exception)
            {
                Trace.WriteLine("Unable to uninstall Mozilla Plugin ->" + exception.Message);
            }
        }

        #region Private Methods

        /// <summary>
        /// Deal with Mozilla Firefox installations during Install
        /// </summary>
        /// <param name="sourceLocation">Location containing our DLL</param>
        private void InstallMozillaPlugin(string sourceLocation)
        {
            Console.WriteLine("InstallMozillaPlugin: " + sourceLocation);
            UpdateDLL(GetMozillaPluginsPath(), sourceLocation);
            Console.WriteLine("InstallMozillaPlugin finished: " + sourceLocation);
        }

        /// <summary>
        /// Copy our Mozilla Plugin DLL into each plugin directory, overwriting any existing copy
        /// </summary>
        /// <param name="targetLocations">Mozilla Plugins Directory</param>
        /// <param name="sourceLocation">Location containing our DLL</param>
        private void UpdateDLL(string[] targetLocations, string sourceLocation)
        {
            if (targetLocations != null)
            {
                foreach (string targetLocation in targetLocations)
                {
                    Trace.WriteLine("--EXT!!--->" + targetLocation);
                    // Null or empty registry values are skipped here rather than passed to
                    // Path.Combine.
                    if (!String.IsNullOrEmpty(targetLocation))
                    {
                        Trace.WriteLine("--EXT!! Value--->" + targetLocation);
                        // A null sourceLocation makes Path.Combine throw. Commit then catches it
                        // and no folder gets the file.
                        string source = Path.Combine(sourceLocation, PLUGIN_FILENAME);
                        string target = Path.Combine(targetLocation, PLUGIN_FILENAME);
                        // Passing true overwrites an existing copy, so running install again
                        // replaces the plugin. A failed copy ends the loop and leaves the
                        // remaining folders without the file.
                        File.Copy(source, target, true);
                        Console.WriteLine("InstallMozillaPlugin copied \nfrom: " + source + "\nto: " + target);
                    }
                }
            }
        }

        /// <summary>
        /// Deal with Mozilla Firefox installations during Uninstall
        /// </summary>
        private void UninstallMozillaPlugin()
        {
            DeleteDll(GetMozillaPluginsPath());
        }

        /// <summary>
        /// Delete our DLL from the specified target locations
        /// </summary>
        /// <param name="targetLocations">Location(s) where we should delete the DLL from</param>
        private void DeleteDll(string[] targetLocations)
        {
            string pluginFullName = null;
            // GetMozillaPluginsPath returns null when the Mozilla key is absent or cannot be
            // read. Callers treat null as no folders.
            if (targetLocations != null)
            {
                foreach (string targetLocation in targetLocations)
                {
                    // Entries are not checked for empty here. A null entry throws, and the
                    // exception ends the whole uninstall.
                    pluginFullName = Path.Combine(targetLocation, PLUGIN_FILENAME);
                    // File.Delete does nothing when the file is absent, so uninstalling twice is
                    // harmless.
                    File.Delete(pluginFullName);
                    Console.WriteLine("UnInstalledMozillaPlugin \nfrom: " + pluginFullName);
                }
            }
        }


        #region Mozilla FireFox API

        /// <summary>
        /// Determines and return the list of Mozilla FireFox plugin path(s),
        /// which is used to install plugin appropriately.
        /// </summary>
        /// <returns>List of FireFox plugin paths</returns>
        private string[] GetMozillaPluginsPath()
        {
            RegistryKey mozillaKey = null;
            ArrayList pluginPathValues = null;
            string[] pluginPathDirectories = null;
            try
            {
                pluginPathValues = new ArrayList();

                // Only the machine-wide hive is read, so per-user registrations are not found.
                mozillaKey = Registry.LocalMachine.OpenSubKey("Software\\Mozilla");
                if (mozillaKey != null)
                {
                    // Each subkey is read under its own try, so one that cannot be opened or read
                    // is traced and skipped, and the folders found under the others are kept.
                    foreach (string foxSubKeyName in mozillaKey.GetSubKeyNames()) try
                    {
                        // OpenSubKey can return null, for example when the subkey is gone. The
                        // exception that follows skips this subkey only.
                        RegistryKey foxSubKey = mozillaKey.OpenSubKey(foxSubKeyName);
                        //Obtain the list of versions sub key.
                        foreach (string versionSubKeyName in foxSubKey.GetSubKeyNames())
                        {
                            //Start with "extension", gists plugin directory.
                            if (versionSubKeyName.StartsWith("extension", StringComparison.OrdinalIgnoreCase))
                            {
                                // Only subkeys whose names start with "extension" (in any case)
                                // are read for a "Plugins" value.
                                RegistryKey versionSubKey = foxSubKey.OpenSubKey(versionSubKeyName);
                                object pluginPathValue = versionSubKey.GetValue("Plugins");
                                versionSubKey.Close();
                                if (pluginPathValue != null)
                                {
                                    // The value is stored as returned by the registry. CopyTo into
                                    // a string array expects every stored value to be a string.
                                    pluginPathValues.Add(pluginPathValue);
                                }
                            }
                        }
                        foxSubKey.Close();
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine(ex.StackTrace);
                    }
                    // This array is created only inside the branch for an existing key, so a
                    // missing key yields null rather than an empty array.
                    pluginPathDirectories = new string[pluginPathValues.Count];
                    pluginPathValues.CopyTo(pluginPathDirectories);
                    mozillaKey.Close();
                    
                }
               
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.StackTrace);
                pluginPathDirectories = null;
            }

            return pluginPathDirectories;
        }
        #endregion Mozilla FireFox API
        #endregion Private Methods
    }
}
