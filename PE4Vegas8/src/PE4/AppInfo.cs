using System;

/// <summary>
/// Data about current application used to sync
/// events in different video editors
/// </summary>
namespace PE4
{
    /// <summary>
    /// Version constants for this build, written into the log at the start of each synchronization
    /// run.
    /// </summary>
    public class AppInfo
    {

        public const int Major = 4;

        public const int Minor = 0;

        static int _subminor = 0;

        static string _buildString = "1058";

        public static int Build
        {
            get
            {   
                try
                {
                    // A build string that does not parse as an integer gives a build of 0 instead
                    // of an exception.
                    return Int32.Parse(_buildString);
                }
                catch (Exception )
                {
                    // Just use Zero
                    return 0;
                }
            }
        }

        public const string ProductName = "PluralEyes 4";


        public static string Version()
        {
            // The build string is appended verbatim, so the result reads like "4.0.0 (1058)".
            return string.Format("{0}.{1}.{2} (" + _buildString + ")", Major, Minor, _subminor);

        }
    }
}
