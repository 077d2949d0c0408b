/*
 * Tests drive the sync command the way a menu click does. Each test builds a saved project through
 * Host, binds a SyncEventsModule to it and invokes the command it returns. Host.CloseBoxes
 * collects and dismisses any message boxes during the run. The tests then check event start times,
 * the exported .p4p file, the new log, and whether UndoBlock recorded its last block as cancelled.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using PE4;
using PE4Vegas8;
using Sony.Vegas;
using Xunit;

namespace PE4Vegas.Tests
{
    /// <summary>The sync command as the editor's click runs it, through the stand-in sync application.</summary>
    public class SyncCommandTests
    {
        static CustomCommand CommandFor(Vegas vegas)
        {
            // A fresh module per call keeps one test's project from reaching another; tests invoke
            // SetHandler's return value, not the command passed in.
            var module = new SyncEventsModule();
            module.SetVegas(vegas);
            return module.SetHandler(new CustomCommand(CommandCategory.Tools, "PluralEyes4LoaderCommand"));
        }

        static string P4pOf(Vegas vegas)
        {
            // The export sits beside the project with a .p4p extension, so a project at
            // /x/show.veg gives /x/show.p4p.
            return Path.ChangeExtension(vegas.Project.FilePath, ".p4p");
        }

        static string[] Logs()
        {
            // Each ? matches one character; diffing the list before and after a run isolates the
            // log that run wrote.
            return Directory.GetFiles(Path.GetTempPath(), "pluraleyes-vegas-???.log");
        }

        [Fact]
        public void SyncMovesEveryGroupToWhereTheSyncAppPutIt()
        {
            var vegas = Host.SavedProject();
            var group = new TrackEventGroup();
            // The grouped video and camera sound both start at 3000 ms and the ungrouped recorder
            // at 1000 ms, so the checks below expect the group moved together by -2000 ms.
            var video = vegas.AddTrack(new VideoTrack("Camera")).AddEvent("/media/cam.mp4", 3000, 4000, group: group);
            var camSound = vegas.AddTrack(new AudioTrack("Camera sound")).AddEvent("/media/cam.mp4", 3000, 4000, group: group);
            var recorder = vegas.AddTrack(new AudioTrack("Recorder")).AddEvent("/media/rec.wav", 1000, 9000);
            var logsBefore = Logs();

            // An empty list means the command finished without showing any box.
            Assert.Empty(Host.CloseBoxes(CommandFor(vegas).Invoke));

            Assert.True(File.Exists(P4pOf(vegas)));
            Assert.Equal(1000, recorder.StartMs());
            Assert.Equal(1000, camSound.StartMs());
            Assert.Equal(1000, video.StartMs());
            Assert.False(UndoBlock.LastCancelled);
            // Single fails if the run wrote no new log or more than one.
            string log = File.ReadAllText(Logs().Except(logsBefore).Single());
            Assert.Contains(vegas.Project.FilePath, log);
            Assert.Contains(AppInfo.Version(), log);
        }

        [Fact]
        public void RefusalsShowTheirBoxAndCancelTheUndoBlock()
        {
            var locked = Host.SavedProject();
            locked.AddTrack(new AudioTrack("A")).AddEvent("/media/a.wav", 0, 1000).Locked = true;

            var twoVideos = Host.SavedProject();
            var group = new TrackEventGroup();
            twoVideos.AddTrack(new VideoTrack("V1")).AddEvent("/media/v1.mp4", 0, 1000, group: group);
            twoVideos.AddTrack(new VideoTrack("V2")).AddEvent("/media/v2.mp4", 0, 1000, group: group);
            twoVideos.AddTrack(new AudioTrack("A")).AddEvent("/media/a.wav", 0, 1000, group: group);

            // Each case pairs a project the command must refuse with text its error box must
            // contain.
            foreach (var refusal in new[] {
                Tuple.Create(locked, "because it contains one or more locked clips"),
                Tuple.Create(twoVideos, "each audio clip should be grouped with at most one video clip") })
            {
                var boxes = Host.CloseBoxes(CommandFor(refusal.Item1).Invoke);
                Assert.StartsWith("PluralEyes Error: ", Assert.Single(boxes));
                Assert.Contains(refusal.Item2, boxes[0]);
                Assert.True(UndoBlock.LastCancelled);
                // A refusal must leave no .p4p file beside the project.
                Assert.False(File.Exists(P4pOf(refusal.Item1)));
            }

            // One running instance of the sync application is enough to refuse.
            string runningApp = Path.Combine(Host.NewFolder(), AppInfo.ProductName);
            // A copy of the sleep program under the product's name gives a process with that name
            // that stays alive for 60 seconds.
            File.Copy("/bin/sleep", runningApp);
            using (var running = Process.Start(runningApp, "60"))
            {
                try
                {
                    var boxes = Host.CloseBoxes(CommandFor(Host.SavedProject()).Invoke);
                    Assert.Contains("Please close the PluralEyes 4 application", Assert.Single(boxes));
                    Assert.True(UndoBlock.LastCancelled);
                }
                finally
                {
                    // Killing in finally stops the process even when an assertion fails, so it
                    // cannot cause refusals in later tests.
                    running.Kill();
                }
            }
        }

        [Fact]
        public void FailureAfterTheExportIsShownAndCancelsTheUndoBlock()
        {
            var vegas = Host.SavedProject();
            vegas.AddTrack(new AudioTrack("A")).AddEvent("/media/a.wav", 0, 1000);
            string syncApp = Path.Combine(Host.AppDir, "PluralEyes 4.exe");
            // Hiding the executable makes launching the sync application fail; finally puts it
            // back for other tests.
            File.Move(syncApp, syncApp + ".hidden");
            try
            {
                var boxes = Host.CloseBoxes(CommandFor(vegas).Invoke);
                Assert.StartsWith("PluralEyes Error: ", Assert.Single(boxes));
                Assert.True(UndoBlock.LastCancelled);
            }
            finally
            {
                File.Move(syncApp + ".hidden", syncApp);
            }
        }
    }
}
