/*
 * Registers one Vegas Tools-menu command whose behaviour comes from an assembly loaded at run time
 * from a folder read out of the registry. InitializeModule stores the host object and parses its
 * version string. GetCustomCommands then finds the folder, loads the assembly and creates its
 * module type by reflection. It hands that module the stored host object and the new command, and
 * returns the command. A missing registry key or value yields null instead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Sony.Vegas;
using Microsoft.Win32;
using System.IO;
using System.Text.RegularExpressions;

namespace PE4VegasLoader8
{
	/// <summary>
	/// Thrown only inside GetCustomCommands to reach its catch, which turns it into a null result.
	/// </summary>
	public class RegKeyMissingException : System.Exception
	{
		public RegKeyMissingException() { }
	}

	public class Detector : ICustomCommandModule
	{
		private string _appDir;
		protected Vegas _vegas;
		protected int _versionMajor;
		protected int _versionMinor;
		protected int _versionSubminor;

		public Detector()
		{
			_vegas = null;
		}

		public System.Collections.ICollection GetCustomCommands()
		{
			try
			{
				RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\GalveTia\\PluralEyes4");
				if(key == null)
				{
					key = Registry.LocalMachine.OpenSubKey("Software\\Wow6432Node\\GalveTia\\PluralEyes4");
				}

				if (key == null)
				{
					throw new RegKeyMissingException();
				}
				
				object appDirValue = key.GetValue("AppDir");
				// A value that is present but not a string is still accepted through ToString.
				_appDir = appDirValue != null ? appDirValue.ToString() : null;
				if (_appDir == null)
				{
					// AppDir was not found!
					key.Close();
					throw new RegKeyMissingException();
				}
				key.Close();


				string dllName = "PE4Vegas8.dll";

				string pe4embedDllPath = Path.Combine(_appDir, dllName);

				//PE4Vegas dll is in AppDir + "PE4Vegas8.dll"
				Assembly dllLoaded = Assembly.LoadFrom(pe4embedDllPath);

				Type syncEventModuleType = dllLoaded.GetType("PE4Vegas8.SyncEventsModule");
				
				MethodInfo syncEventSetVegas = syncEventModuleType.GetMethod("SetVegas");
				object syncEventObj = Activator.CreateInstance(syncEventModuleType);

				// Passes the host object stored by InitializeModule; if that has not run yet, null
				// is passed.
				syncEventSetVegas.Invoke(syncEventObj, new object[] { _vegas });

				syncEventModuleType.GetMethod("HandleCommandInvoked");

				string iconFile = Path.Combine(_appDir, "pluraleyes_icon.png");
				CustomCommand cmd = new CustomCommand(CommandCategory.Tools, "PluralEyes4LoaderCommand");
				cmd.DisplayName = "PluralEyes 4";
				cmd.IconFile = iconFile;

				MethodInfo method = syncEventModuleType.GetMethod("SetHandler");
				method.Invoke(syncEventObj, new object[] { cmd });
			
				// Load or reflection failures are not caught here and reach the caller.
				return new CustomCommand[] { cmd };
			}
			catch (RegKeyMissingException)
			{
				return null;
			}
		}

		public void InitializeModule(Vegas vegas)
		{
			this._vegas = vegas;
			ParseVersion(vegas.Version);
		}

		private void ParseVersion(string version)
		{
			// Finds the version number in the version string and converts it to an integer i.e 7, 8, 9
			string patt = @"^Version\s+(\d+)\.(\d+)([a-zA-Z]?)";
			Regex rgx = new Regex(patt, RegexOptions.IgnoreCase);
			Match match = rgx.Match(version);
			// With no match every group is empty, so TryParse leaves major and minor at 0.
			int.TryParse(match.Groups[1].ToString(), out _versionMajor);
			int.TryParse(match.Groups[2].ToString(), out _versionMinor);

			// Capture revision (letters)
			if (match.Groups[3].ToString().Length > 0)
			{
				var subVers = match.Groups[3].ToString().ToLower()[0];
				// Maps the letter to its alphabet position, e.g. "Version 8.0c" gives 8, 0 and 'c'
				// - 'a' + 1 = 3.
				_versionSubminor = subVers - 'a' + 1;
			}
			else
			{
				_versionSubminor = 0;
			}
		}
	}
}
