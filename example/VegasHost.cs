// Example host: does the video editor's part, and no more, so that a loader runs as its users run
// it. It records bin/ as the install folder, opens a timeline from a text file, loads the loader,
// lists its commands, clicks "PluralEyes 4" and prints the timeline after.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
#if VEGAS14
using ScriptPortal.Vegas;
#else
using Sony.Vegas;
#endif

namespace VegasHost
{
    public static class Program
    {
#if VEGAS14
        const string LoaderDll = "PE4VegasLoader14.dll";
        const string EditorVersion = "Version 14.0 (Build 201)";
#else
        const string LoaderDll = "PE4VegasLoader8.dll";
        const string EditorVersion = "Version 13.0 (Build 453)";
#endif
        static readonly Dictionary<TrackEventGroup, string> GroupNames = new Dictionary<TrackEventGroup, string>();

        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: mono VegasHost.exe PROJECT.veg|- TIMELINE.txt");
                return 2;
            }
            string appDir = AppDomain.CurrentDomain.BaseDirectory;
            // Stands in for the installer.
            using (var key = Registry.LocalMachine.CreateSubKey(@"Software\GalveTia\PluralEyes4"))
                key.SetValue("AppDir", appDir);

            string projectPath = null;
            if (args[0] != "-")
            {
                projectPath = Path.GetFullPath(args[0]);
                Directory.CreateDirectory(Path.GetDirectoryName(projectPath));
            }
            var project = new Project(projectPath, 29.97);
            ReadTimeline(project, args[1]);
            var vegas = new Vegas(EditorVersion, project);

            CustomCommand sync = null;
            foreach (Type type in Assembly.LoadFrom(Path.Combine(appDir, LoaderDll)).GetExportedTypes())
            {
                if (!typeof(ICustomCommandModule).IsAssignableFrom(type))
                    continue;
                var module = (ICustomCommandModule)Activator.CreateInstance(type);
                module.InitializeModule(vegas);
                ICollection commands = module.GetCustomCommands();
                if (commands == null)
                {
                    Console.WriteLine("{0}: no commands", type.FullName);
                    continue;
                }
                foreach (CustomCommand command in commands)
                {
                    Console.WriteLine("command {0} \"{1}\" icon {2}", command.Name, command.DisplayName, command.IconFile);
                    if (command.DisplayName == "PluralEyes 4")
                        sync = command;
                }
            }
            if (sync == null)
                return 1;
            sync.Invoke();
            PrintTimeline(project);
            Console.WriteLine("undo block: {0}", UndoBlock.LastCancelled ? "cancelled" : "kept");
            return 0;
        }

        /// <summary>One event a line: KIND TRACK MEDIA START LENGTH [offset=MS] [sub=MS] [group=NAME] [locked].</summary>
        static void ReadTimeline(Project project, string timelinePath)
        {
            string mediaDir = Path.GetDirectoryName(Path.GetFullPath(timelinePath));
            var tracks = new Dictionary<string, Track>();
            var groups = new Dictionary<string, TrackEventGroup>();
            foreach (string line in File.ReadAllLines(timelinePath))
            {
                string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0 || words[0].StartsWith("#"))
                    continue;
                bool video = words[0] == "video";
                Track track;
                if (!tracks.TryGetValue(words[1], out track))
                {
                    track = video ? (Track)new VideoTrack(words[1]) : new AudioTrack(words[1]);
                    tracks[words[1]] = track;
                    project.Tracks.Add(track);
                }
                var start = new Timecode(double.Parse(words[3]));
                var length = new Timecode(double.Parse(words[4]));
                TrackEvent evnt = video ? (TrackEvent)new VideoEvent(start, length) : new AudioEvent(start, length);
                track.Events.Add(evnt);

                double offset = 0;
                Timecode subclipStart = null;
                foreach (string option in words)
                {
                    if (option.StartsWith("offset="))
                        offset = double.Parse(option.Substring(7));
                    else if (option.StartsWith("sub="))
                        subclipStart = new Timecode(double.Parse(option.Substring(4)));
                    else if (option.StartsWith("group="))
                    {
                        string name = option.Substring(6);
                        TrackEventGroup group;
                        if (!groups.TryGetValue(name, out group))
                        {
                            group = new TrackEventGroup();
                            groups[name] = group;
                            GroupNames[group] = name;
                        }
                        group.Add(evnt);
                    }
                    else if (option == "locked")
                        evnt.Locked = true;
                }
                var mediaLength = new Timecode(offset + length.ToMilliseconds());
                var media = new Media(Path.Combine(mediaDir, words[2]), mediaLength, video);
                if (subclipStart != null)
                    media = new Subclip(media, subclipStart, mediaLength, video);
                evnt.AddTake(media.GetStream(video ? MediaType.Video : MediaType.Audio, 0)).Offset = new Timecode(offset);
            }
        }

        static void PrintTimeline(Project project)
        {
            foreach (Track track in project.Tracks)
            {
                Console.WriteLine("track {0} {1} ({2})", track.Index, track.Name, track.IsAudio() ? "audio" : "video");
                foreach (TrackEvent evnt in track.Events)
                {
                    Take take = evnt.ActiveTake;
                    Console.WriteLine("  start {0} length {1} offset {2} media {3} group {4}",
                        evnt.Start, evnt.Length, take.Offset, take.MediaPath,
                        evnt.IsGrouped ? GroupNames[evnt.Group] : "-");
                }
            }
        }
    }
}
