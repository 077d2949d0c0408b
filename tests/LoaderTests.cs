using System.Collections;
using System.IO;
using System.Linq;
using Xunit;
using SP = ScriptPortal.Vegas;
using Sony.Vegas;

namespace PE4Vegas.Tests
{
    /// <summary>Each loader as the editor calls it: InitializeModule, then GetCustomCommands, then a click.</summary>
    public class LoaderTests
    {
        static readonly string LoaderLog = Path.GetTempPath() + Path.DirectorySeparatorChar + "PluralEyes 4 VP ext ldr.log";

        static ICollection Load8()
        {
            // The project has a null file path, so a later click meets the save check, and its 30
            // frames a second becomes the rate every Timecode uses.
            var detector = new PE4VegasLoader8.Detector();
            detector.InitializeModule(new Vegas("Version 13.0 (Build 453)", new Project(null, 30)));
            return detector.GetCustomCommands();
        }

        static ICollection Load14()
        {
            var detector = new PE4VegasLoader14.Detector();
            detector.InitializeModule(new SP.Vegas("Version 14.0 (Build 201)", new SP.Project(null, 30)));
            return detector.GetCustomCommands();
        }

        [Fact]
        public void WithoutTheInstallKeyNeitherLoaderGivesACommand()
        {
            // Without the key, both loaders are expected to return null rather than an empty
            // collection, and to log the registry value they looked for.
            Host.SetAppDir(null);
            Assert.Null(Load8());
            Assert.Null(Load14());
            Assert.Contains(@"Unable to find registry value Software\GalveTia\PluralEyes4\AppDir", File.ReadAllText(LoaderLog));
        }

        [Fact]
        public void Loader8CommandReachesTheSyncModule()
        {
            Host.SetAppDir(Host.AppDir);
            var command = Assert.Single(Load8().Cast<CustomCommand>());
            Assert.Equal(CommandCategory.Tools, command.Category);
            Assert.Equal("PluralEyes 4", command.DisplayName);
            Assert.Equal(Path.Combine(Host.AppDir, "pluraleyes_icon.png"), command.IconFile);

            // CloseBoxes closes each message box the click shows and returns its text. Exactly one
            // box is expected, because the project was never saved, and the edit's undo block must
            // end cancelled.
            Assert.Equal(new[] { "PluralEyes Error: Please save the project before running PluralEyes." },
                Host.CloseBoxes(command.Invoke));
            Assert.True(UndoBlock.LastCancelled);
        }

        [Fact]
        public void Loader14CommandReachesTheSyncModuleAndLogs()
        {
            Host.SetAppDir(Host.AppDir);
            var command = Assert.Single(Load14().Cast<SP.CustomCommand>());
            Assert.Equal(SP.CommandCategory.Tools, command.Category);
            Assert.Equal("PluralEyes 4", command.DisplayName);
            Assert.Equal(Path.Combine(Host.AppDir, "pluraleyes_icon.png"), command.IconFile);
            // The version 14 loader is also expected to log when it starts and when it completes.
            string log = File.ReadAllText(LoaderLog);
            Assert.Contains("PE4 VP ext loader started", log);
            Assert.Contains("PE4 VP ext loader completed", log);

            Assert.Equal(new[] { "PluralEyes Error: Please save the project before running PluralEyes." },
                Host.CloseBoxes(command.Invoke));
            Assert.True(SP.UndoBlock.LastCancelled);
        }
    }
}
