/*
 * Tests the rules beneath the sync command without launching it: a timeline is built in memory
 * through Host, exported with SyncEventsModule into a project model, optionally altered the way
 * the sync application would alter it, and imported back onto the same timeline. Times in the
 * model are rational numbers, a value over a timescale, so 30 over 30 is one second. Every project
 * here runs at 30 frames a second, which the frame numbers below rely on. The last two tests cover
 * log file numbering and frame periods.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PE4Vegas8;
using PluralEyes;
using Sony.Vegas;
using Xunit;
using Project = PluralEyes.Project;
using Track = Sony.Vegas.Track;

namespace PE4Vegas.Tests
{
    /// <summary>The rules that the sync command rests on: export, import, log numbering and times.</summary>
    public class RuleTests
    {
        /// <summary>A timeline exported as the command does it, with the maps that the import needs.</summary>
        class Exported
        {
            readonly SyncEventsModule _module = new SyncEventsModule();
            /// <summary>
            /// The export receives these four empty maps, and the import is handed the very same
            /// instances, so the import can use whatever the export recorded in them.
            /// </summary>
            readonly Dictionary<string, TrackEvent> _clipIdToEvent = new Dictionary<string, TrackEvent>();
            readonly Dictionary<TrackEvent, string> _eventToClipId = new Dictionary<TrackEvent, string>();
            readonly Dictionary<string, Track> _trackIdToTrack = new Dictionary<string, Track>();
            readonly Dictionary<Track, string> _trackToTrackId = new Dictionary<Track, string>();
            public readonly Project Project;

            public Exported(Vegas vegas)
            {
                // SetVegas comes first, since the export reads the timeline from the editor that
                // the module was given.
                _module.SetVegas(vegas);
                // The .p4p path sits beside the saved project, so show.veg becomes show.p4p. A
                // project with no file path would produce no path at all.
                Project = _module.VegasToPluralEyesProject(Path.ChangeExtension(vegas.Project.FilePath, ".p4p"),
                    _clipIdToEvent, _eventToClipId, _trackIdToTrack, _trackToTrackId);
            }

            public void Import()
            {
                _module.PluralEyesToVegasProject(Project, _clipIdToEvent, _eventToClipId, _trackIdToTrack, _trackToTrackId);
            }
        }

        /// <summary>A camera (video and its sound, grouped) and a recorder with one clip.</summary>
        static Vegas CameraAndRecorder()
        {
            // The camera's video and sound share one group and one file, cam.mp4, which is how a
            // camera file normally lands on the timeline. The recorder clip is on its own, at 3000
            // ms for 4000 ms.
            var vegas = Host.SavedProject();
            var group = new TrackEventGroup();
            vegas.AddTrack(new VideoTrack("Camera")).AddEvent("/media/cam.mp4", 0, 2000, group: group);
            vegas.AddTrack(new AudioTrack("Camera sound")).AddEvent("/media/cam.mp4", 0, 2000, group: group);
            vegas.AddTrack(new AudioTrack("Recorder")).AddEvent("/media/rec.wav", 3000, 4000);
            return vegas;
        }

        [Fact]
        public void ExportWritesInOutPointsOneMediaPerFileTrackTypesAndHostVersion()
        {
            // A fourth event is a subclip of rec.wav. It starts 10000 ms into a 60000 ms file and
            // its take is offset by a further 500 ms, so the same file is reached in two ways.
            var vegas = CameraAndRecorder();
            var recorder = vegas.Project.Tracks[2];
            var subclipEvent = new AudioEvent(new Timecode(8000), new Timecode(1000));
            recorder.Events.Add(subclipEvent);
            var subclip = new Subclip(new Media("/media/rec.wav", new Timecode(60000)), new Timecode(10000), new Timecode(20000));
            subclipEvent.AddTake(subclip.GetAudioStreamByIndex(0)).Offset = new Timecode(500);

            var project = new Exported(vegas).Project;

            // The numbers are taken from the editor's version text, "Version 13.0 (Build 453)".
            Assert.Equal(new[] { 13, 0, 453 }, project.importInfo.hostVersion);
            Assert.Equal(new[] { "videoTrack", "audioTrack" }, project.tracks.Select(t => t.trackType));
            // Only two media entries are expected for four events, one for each file, and paths
            // are written as file URLs. The subclip reuses media2, the entry for rec.wav.
            Assert.Equal(new[] { "file:///media/cam.mp4", "file:///media/rec.wav" }, project.mediaFiles.Select(m => m.mediaURL));
            var cam = project.clips[0].avItems.Single();
            Assert.Equal("media1", cam.videoMediaId);
            Assert.Equal("media1", cam.audioMediaId);
            // The subclip event is expected third among the clips, with an audio item only,
            // because its media has no video stream.
            var sub = project.clips[2];
            Assert.Equal("media2", sub.avItems.Single().audioMediaId);
            Assert.Null(sub.avItems.Single().videoMediaId);
            // 30 frames a second: 15 frames of take offset and 300 of subclip start, then 30 of event.
            Assert.Equal(315, sub.clipIn.value);
            Assert.Equal(345, sub.clipOut.value);
            Assert.Equal(30, sub.clipOut.timescale);
            // The group's absolute start is the event's place on the timeline, 8000 ms, not its
            // place in the media.
            Assert.Equal(8000, project.getClipGroupFromId(sub.clipGroupId).absoluteStart.ToMilliseconds);
        }

        [Fact]
        public void ImportRemovesDroppedGroupsWholeAndTheTracksThatEmptied()
        {
            var vegas = CameraAndRecorder();
            var exported = new Exported(vegas);
            // Dropping the first clip has to take the whole camera group out, its sound as well,
            // together with both camera tracks once they are left empty.
            exported.Project.clips.RemoveAt(0);
            // The second group is the recorder's, moved to 30/30, which is one second, so its
            // event goes from 3000 ms to 1000 ms.
            exported.Project.clipGroups[1].absoluteStart = new Time(30, 30);

            exported.Import();

            var track = Assert.Single(vegas.Project.Tracks);
            Assert.Equal("Recorder", track.Name);
            Assert.Equal(1000, Assert.Single(track.Events).StartMs());
        }

        [Fact]
        public void ImportReplacesADriftCorrectedClipByANewAudioEvent()
        {
            var vegas = Host.SavedProject();
            var track = vegas.AddTrack(new AudioTrack("Recorder"));
            var original = track.AddEvent("/media/rec.wav", 3000, 4000);
            var exported = new Exported(vegas);
            var clip = exported.Project.clips[0];
            // The drift-corrected file appears as a new media entry with a doubled localhost URL,
            // and the import is expected to reduce that to the plain path.
            exported.Project.mediaFiles.Add(new MediaFile
            {
                id = "media9",
                derivedType = "driftCorrected",
                mediaURL = "file://localhost//localhost//media/rec-corrected.wav"
            });
            clip.avItems[0].audioMediaId = "media9";
            // At 30 frames a second, 15/30 is a take offset of 500 ms, 120/30 a length of 4000 ms,
            // and the group start below, 60/30, is 2000 ms.
            clip.clipIn = new Time(15, 30);
            clip.clipDisplayProperties = new ClipDisplayProperties { clipDuration = new Time(120, 30) };
            exported.Project.clipGroups[0].absoluteStart = new Time(60, 30);

            exported.Import();

            // The import replaces the original event with a new audio event instead of editing it
            // in place.
            var replaced = Assert.Single(track.Events);
            Assert.NotSame(original, replaced);
            Assert.IsType<AudioEvent>(replaced);
            Assert.Equal(2000, replaced.StartMs());
            Assert.Equal(4000, replaced.Length.ToMilliseconds());
            Assert.Equal("/media/rec-corrected.wav", replaced.ActiveTake.MediaPath);
            Assert.Equal(500, replaced.ActiveTake.Offset.ToMilliseconds());
        }

        [Fact]
        public void ImportRefusesAnInconsistentProject()
        {
            // Each entry pairs one fault, applied to the exported clip, with the exact message
            // MyException is expected to carry.
            var faults = new Dictionary<string, System.Action<Clip>>
            {
                { "No track event found for clip9", clip => clip.clipId = "clip9" },
                { "No clip group found for clip1 with clip group id group9", clip => clip.clipGroupId = "group9" },
                { "Internal error in imported PluralEyes project: 2 media files associated with clip1",
                    clip => clip.avItems.Add(new AVItem()) },
                { "Internal error in imported PluralEyes project: no audio file associated with clip1",
                    clip => clip.avItems[0].audioMediaId = "media9" },
            };
            foreach (var fault in faults)
            {
                // Every fault gets a fresh timeline and a fresh export, so no fault carries over
                // into the next.
                var vegas = Host.SavedProject();
                vegas.AddTrack(new AudioTrack("Recorder")).AddEvent("/media/rec.wav", 3000, 4000);
                var exported = new Exported(vegas);
                fault.Value(exported.Project.clips[0]);
                Assert.Equal(fault.Key, Assert.Throws<MyException>(() => exported.Import()).Message);
            }
        }

        class LogFolderModule : SyncEventsModule
        {
            /// <summary>
            /// _defaultBasePath points the log folder at a temporary folder.
            /// </summary>
            public LogFolderModule(string folder) { _defaultBasePath = folder; }
        }

        [Fact]
        public void LogPathsAreNumberedPastTheLogsThereAndStopAt999()
        {
            // The folder ends in a separator, because the expected paths are built by plain
            // concatenation.
            string folder = Path.Combine(Host.NewFolder(), "logs") + Path.DirectorySeparatorChar;
            var module = new LogFolderModule(folder);
            // With no logs yet, numbering begins at 000, and the folder is created on the way.
            Assert.Equal(folder + "pluraleyes-vegas-000.log", module.CreateLogPath());
            Assert.True(Directory.Exists(folder));

            foreach (string name in new[] { "000", "004", "x1y" })
                File.WriteAllText(folder + "pluraleyes-vegas-" + name + ".log", "");
            // The next number is one past the highest one found, 004 gives 005, and a name that is
            // not a number is ignored.
            Assert.Equal(folder + "pluraleyes-vegas-005.log", module.CreateLogPath());

            File.WriteAllText(folder + "pluraleyes-vegas-999.log", "");
            // Once 999 exists the number stops rising, and 999 is returned again.
            Assert.Equal(folder + "pluraleyes-vegas-999.log", module.CreateLogPath());
        }

        [Fact]
        public void FramePeriodsAndTimes()
        {
            // A whole frame rate gives one frame over the rate, so 30 gives 1/30.
            var integer = VideoProperties.FrameRateToPeriod(30);
            Assert.Equal(new long[] { 1, 30 }, new[] { integer.value, integer.timescale });
            // The NTSC rate 29.97 is expected as the exact period 1001/30000.
            var ntsc = VideoProperties.FrameRateToPeriod(29.97);
            Assert.Equal(new long[] { 1001, 30000 }, new[] { ntsc.value, ntsc.timescale });
            // Any other rate is kept to millisecond precision, so 25.1 gives 1000/25100.
            var millisecond = VideoProperties.FrameRateToPeriod(25.1);
            Assert.Equal(new long[] { 1000, 25100 }, new[] { millisecond.value, millisecond.timescale });

            // Multiplying scales the value and keeps the timescale: 90 × 1001 = 90090 over 30000,
            // which is 3.003 s, or 3003 ms.
            var ninetyFrames = 90 * ntsc;
            Assert.Equal(new long[] { 90090, 30000 }, new[] { ninetyFrames.value, ninetyFrames.timescale });
            Assert.Equal(3003, ninetyFrames.ToMilliseconds);
        }
    }
}
