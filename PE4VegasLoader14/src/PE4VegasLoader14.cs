/*
 * Loads an external sync-events module into the Vegas host and exposes it as one Tools command.
 * InitializeModule stores the Vegas object and parses its version string. GetCustomCommands reads
 * the install folder from the machine registry, loads the module's DLL by reflection, passes it
 * the stored Vegas object and the new command, and returns that command. It relies on
 * InitializeModule having run first. Progress and errors go to a log file in the temp folder, and
 * on any failure no command is returned.
 */
using System;
using System.IO;
using System.Collections;
using System.Reflection;
using Microsoft.Win32;
using ScriptPortal.Vegas;
using System.Text.RegularExpressions; 

namespace PE4VegasLoader14
{
    /// <summary>
    /// Thrown when neither registry location gives the install folder; the message is the same
    /// whichever lookup failed.
    /// </summary>
    public class RegKeyMissingException : Exception
    {
        public override string Message
        {
            get
            {
                return @"Unable to find registry value Software\GalveTia\PluralEyes4\AppDir";
            }
        }
    }

    public class Detector : ICustomCommandModule
    {
        /// <summary>
        /// Install folder read from the registry; the DLL and icon paths are both built from it.
        /// </summary>
        private string _appDir = null;
        protected Vegas _vegas = null;
        /// <summary>
        /// Set by ParseVersion; each part stays 0 when the host's version string does not match.
        /// </summary>
        protected int _versionMajor;
        protected int _versionMinor;
        protected int _versionSubminor;
        public Detector() { }

        public System.Collections.ICollection GetCustomCommands()
        {
            StreamWriter streamWriter = null;
            try
            {
                // we need vegas to log to, so we'll use the temp path

                var tempPath = Path.GetTempPath();
                if (tempPath.Length > 0)
                {
                    var logPath = tempPath + Path.DirectorySeparatorChar + "PluralEyes 4 VP ext ldr.log";
                    // This StreamWriter constructor overwrites any earlier log, so the file only
                    // holds the latest load attempt.
                    streamWriter = new StreamWriter(logPath);
                }
                if (null != streamWriter)
                    streamWriter.WriteLine(DateTime.Now.ToString() + ": PE4 VP ext loader started");

                // get install dir from registry
                var rkPE4Root = Registry.LocalMachine.OpenSubKey(@"Software\GalveTia\PluralEyes4");
                if (rkPE4Root == null)
                {
                    // Second lookup under the 32-bit registry view on 64-bit Windows.
                    rkPE4Root = Registry.LocalMachine.OpenSubKey(@"Software\Wow6432Node\GalveTia\PluralEyes4");
                }
                if (rkPE4Root == null)
                {
                    throw new RegKeyMissingException();
                }

                var appDir = rkPE4Root.GetValue("AppDir");
                if (appDir == null)
                {
                    // The key is closed here because the finally block below closes only the log
                    // writer.
                    rkPE4Root.Close();
                    throw new RegKeyMissingException();
                }
                _appDir = appDir.ToString();

                rkPE4Root.Close();

                // Load assembly & instantiate SyncEvents Module 
                var relativeDllPath = @"PE4Vegas14.dll";
                var completeDllPath = Path.Combine(_appDir, relativeDllPath);
                // A missing DLL, type or method throws here or below, and the catch block logs it.
                var PE4_VegasDLL = Assembly.LoadFrom(completeDllPath);

                Type PE4_SEModuleType = PE4_VegasDLL.GetType("PE4Vegas14.SyncEventsModule");
                MethodInfo SetVegas = PE4_SEModuleType.GetMethod("SetVegas");

                object PE4_SEMInstance = Activator.CreateInstance(PE4_SEModuleType);
                // Passes the Vegas object stored by InitializeModule; before that call it is still
                // null.
                SetVegas.Invoke(PE4_SEMInstance, new object[] { _vegas });

                MethodInfo PE4_SEMHandleCommand = PE4_SEModuleType.GetMethod("HandleCommandInvoked");

                // register custom command
                var syncCommand = new CustomCommand(CommandCategory.Tools, "PluralEyes4LoaderCommand");
                syncCommand.DisplayName = "PluralEyes 4";
                syncCommand.IconFile = Path.Combine(_appDir, "pluraleyes_icon.png");

                var PE4_SEMSetHandler = PE4_SEModuleType.GetMethod("SetHandler");
                // The command is returned only after the module's SetHandler has accepted it.
                PE4_SEMSetHandler.Invoke(PE4_SEMInstance, new object[] { syncCommand });

                if (streamWriter != null)
                    streamWriter.WriteLine(@"PE4 VP ext loader completed");

                return new CustomCommand[] { syncCommand };
            }
            catch (Exception exc)
            {
                if (streamWriter != null)
                    streamWriter.WriteLine(exc.Message);

                // Null means the host gets no commands; the reason exists only in the log.
                return null;
            }
            finally
            {
                // Runs on success and failure, so the log is flushed and released either way.
                if (streamWriter != null)
                    streamWriter.Close();
            }
        }

        public void InitializeModule(Vegas vegas)
        {
            _vegas = vegas;
            ParseVersion(vegas.Version);
        }

        private void ParseVersion(string version)
        {
            // typical version strings: Version 9.0b 64-bit (Build 195), Version 10.0c 64-bit (Build 239)
            string re1 = "^Version\\s+(\\d+)\\.(\\d+)([a-zA-Z]?)";
            Regex r = new Regex(re1, RegexOptions.IgnoreCase);
            // Example: "Version 10.0c 64-bit (Build 239)" gives groups "10", "0" and "c".
            Match m = r.Match(version);

            // If the string does not match, the groups are empty, TryParse fails and sets the
            // field to 0.
            int.TryParse(m.Groups[1].ToString(), out _versionMajor);
            int.TryParse(m.Groups[2].ToString(), out _versionMinor);
            if (m.Groups[3].ToString().Length > 0)
            {
                var c = m.Groups[3].ToString().ToLower()[0];
                // The letter maps to a number, with 'a' as 1; for "c" that is 'c' - 'a' + 1 = 3.
                _versionSubminor = c - 'a' + 1;
            }
            else
            {
                // A version with no letter, such as "Version 9.0", gets a sub-minor of 0.
                _versionSubminor = 0;
            }
        }
    }
}
