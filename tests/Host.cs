using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Sony.Vegas;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PE4Vegas.Tests
{
    /// <summary>What the tests need of the editor's part: the install key, a timeline, and closing message boxes.</summary>
    static class Host
    {
        public static readonly string AppDir = AppDomain.CurrentDomain.BaseDirectory;

        static Host()
        {
            // Mono keeps HKLM in files under this folder, away from the machine's registry.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", NewFolder());
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "pe4-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static void SetAppDir(string appDir)
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\GalveTia", false);
            if (appDir != null)
                using (var key = Registry.LocalMachine.CreateSubKey(@"Software\GalveTia\PluralEyes4"))
                    key.SetValue("AppDir", appDir);
        }

        /// <summary>Runs the action, closing each message box it shows; returns "caption: text" of each.</summary>
        public static List<string> CloseBoxes(Action action)
        {
            var captions = new List<string>();
            using (var timer = new Timer { Interval = 50 })
            {
                timer.Tick += (sender, args) =>
                {
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                    {
                        // Mono's message box form keeps its text in this field.
                        var text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                        captions.Add(form.Text + ": " + (text == null ? "" : text.GetValue(form)));
                        form.Close();
                    }
                };
                timer.Start();
                action();
            }
            return captions;
        }

        /// <summary>A saved project at 30 frames a second, in a folder of its own.</summary>
        public static Vegas SavedProject()
        {
            return new Vegas("Version 13.0 (Build 453)", new Project(Path.Combine(NewFolder(), "show.veg"), 30));
        }

        public static T AddTrack<T>(this Vegas vegas, T track) where T : Track
        {
            vegas.Project.Tracks.Add(track);
            return track;
        }

        /// <summary>An event on a file, its take starting offsetMs into the media.</summary>
        public static TrackEvent AddEvent(this Track track, string mediaPath, double startMs, double lengthMs,
            double offsetMs = 0, TrackEventGroup group = null)
        {
            TrackEvent evnt = track.IsAudio()
                ? (TrackEvent)new AudioEvent(new Timecode(startMs), new Timecode(lengthMs))
                : new VideoEvent(new Timecode(startMs), new Timecode(lengthMs));
            track.Events.Add(evnt);
            var media = new Media(mediaPath, new Timecode(offsetMs + lengthMs), evnt.IsVideo());
            evnt.AddTake(media.GetStream(evnt.IsVideo() ? MediaType.Video : MediaType.Audio, 0)).Offset = new Timecode(offsetMs);
            if (group != null)
                group.Add(evnt);
            return evnt;
        }

        public static double StartMs(this TrackEvent evnt)
        {
            return evnt.Start.ToMilliseconds();
        }
    }
}
