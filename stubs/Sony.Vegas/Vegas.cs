// Stand-in for the video editor's scripting API: the editor is a host program and is not rebuilt.
// It holds only what the project's modules, the example host and the tests call, and keeps the
// timeline in memory. Compiled twice: as Sony.Vegas, and with SCRIPTPORTAL as ScriptPortal.Vegas.
using System;
using System.Collections;
using System.Collections.Generic;

#if SCRIPTPORTAL
namespace ScriptPortal.Vegas
#else
namespace Sony.Vegas
#endif
{
    public interface ICustomCommandModule
    {
        void InitializeModule(Vegas vegas);
        ICollection GetCustomCommands();
    }

    public enum CommandCategory { Tools }

    public class CustomCommand
    {
        public CustomCommand(CommandCategory category, string name)
        {
            Category = category;
            Name = name;
        }

        public CommandCategory Category { get; private set; }
        public string Name { get; private set; }
        public string DisplayName { get; set; }
        public string IconFile { get; set; }
        public event EventHandler Invoked;

        /// <summary>What the editor does when the user clicks the command.</summary>
        public void Invoke()
        {
            if (Invoked != null)
                Invoked(this, EventArgs.Empty);
        }
    }

    public class Vegas
    {
        public Vegas(string version, Project project)
        {
            Version = version;
            Project = project;
        }

        public string Version { get; private set; }
        public Project Project { get; private set; }
    }

    public class Project
    {
        public Project(string filePath, double frameRate)
        {
            FilePath = filePath;
            Video = new ProjectVideoProperties();
            Video.FrameRate = frameRate;
            Tracks = new Tracks();
            MediaPool = new MediaPool();
        }

        /// <summary>Null while the project was never saved.</summary>
        public string FilePath { get; private set; }
        public ProjectVideoProperties Video { get; private set; }
        public Tracks Tracks { get; private set; }
        public MediaPool MediaPool { get; private set; }
    }

    public class ProjectVideoProperties
    {
        /// <summary>Frames per second; Timecode counts frames at the rate of the project opened last.</summary>
        public double FrameRate
        {
            get { return Timecode.FrameRate; }
            set { Timecode.FrameRate = value; }
        }
    }

    /// <summary>A list whose items learn what holds them as they are added.</summary>
    public abstract class OwnedList<T> : IEnumerable<T>
    {
        private readonly List<T> _items = new List<T>();

        protected abstract void Own(T item);
        public int Count { get { return _items.Count; } }
        public T this[int index] { get { return _items[index]; } }

        public void Add(T item)
        {
            Own(item);
            _items.Add(item);
        }

        public bool Remove(T item) { return _items.Remove(item); }
        internal int IndexOf(T item) { return _items.IndexOf(item); }
        public IEnumerator<T> GetEnumerator() { return _items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class Tracks : OwnedList<Track>
    {
        protected override void Own(Track track) { track.Tracks = this; }
    }

    public abstract class Track
    {
        protected Track(string name)
        {
            Name = name;
            Events = new TrackEvents(this);
        }

        internal Tracks Tracks;
        public string Name { get; private set; }
        public int Index { get { return Tracks == null ? -1 : Tracks.IndexOf(this); } }
        public TrackEvents Events { get; private set; }
        public abstract bool IsAudio();
        public bool IsVideo() { return !IsAudio(); }
    }

    public class AudioTrack : Track
    {
        public AudioTrack(string name) : base(name) { }
        public override bool IsAudio() { return true; }
    }

    public class VideoTrack : Track
    {
        public VideoTrack(string name) : base(name) { }
        public override bool IsAudio() { return false; }
    }

    public class TrackEvents : OwnedList<TrackEvent>
    {
        private readonly Track _track;

        internal TrackEvents(Track track) { _track = track; }
        protected override void Own(TrackEvent evnt) { evnt.Track = _track; }
    }

    public abstract class TrackEvent
    {
        private readonly List<Take> _takes = new List<Take>();

        protected TrackEvent(Timecode start, Timecode length)
        {
            Start = start;
            Length = length;
        }

        public Timecode Start { get; set; }
        public Timecode Length { get; private set; }
        public Track Track { get; internal set; }
        public int Index { get { return Track == null ? -1 : Track.Events.IndexOf(this); } }
        public bool Locked { get; set; }
        public TrackEventGroup Group { get; internal set; }
        public bool IsGrouped { get { return Group != null; } }
        public IEnumerable<Take> Takes { get { return _takes; } }
        public abstract bool IsVideo();

        public Take ActiveTake
        {
            get { return _takes.Find(take => take.IsActive); }
        }

        /// <summary>Adds a take on the stream's media and makes it the active one.</summary>
        public Take AddTake(MediaStream stream)
        {
            foreach (Take other in _takes)
                other.IsActive = false;
            var take = new Take(stream.Parent);
            _takes.Add(take);
            return take;
        }
    }

    public class AudioEvent : TrackEvent
    {
        public AudioEvent(Timecode start, Timecode length) : base(start, length) { }
        public override bool IsVideo() { return false; }
    }

    public class VideoEvent : TrackEvent
    {
        public VideoEvent(Timecode start, Timecode length) : base(start, length) { }
        public override bool IsVideo() { return true; }
    }

    public class TrackEventGroup : IEnumerable<TrackEvent>
    {
        private readonly List<TrackEvent> _events = new List<TrackEvent>();

        public void Add(TrackEvent evnt)
        {
            evnt.Group = this;
            _events.Add(evnt);
        }

        public IEnumerator<TrackEvent> GetEnumerator() { return _events.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class Take
    {
        internal Take(Media media)
        {
            Media = media;
            IsActive = true;
            Offset = new Timecode(0);
        }

        public Media Media { get; private set; }
        public string MediaPath { get { return Media.FilePath; } }
        public bool IsActive { get; internal set; }
        /// <summary>Where in its media the event starts.</summary>
        public Timecode Offset { get; set; }
    }

    public enum MediaType { Audio, Video }

    public class MediaStream
    {
        public MediaStream(Media parent, MediaType type)
        {
            Parent = parent;
            MediaType = type;
        }

        public Media Parent { get; private set; }
        public MediaType MediaType { get; private set; }
    }

    public class AudioStream : MediaStream
    {
        public AudioStream(Media parent) : base(parent, MediaType.Audio) { }
    }

    public class Media
    {
        private readonly List<MediaStream> _streams = new List<MediaStream>();

        /// <summary>A media file with one audio stream, and a video stream too when hasVideo.</summary>
        public Media(string filePath, Timecode length, bool hasVideo = false)
        {
            FilePath = filePath;
            Length = length;
            _streams.Add(new AudioStream(this));
            if (hasVideo)
                _streams.Add(new MediaStream(this, MediaType.Video));
        }

        public string FilePath { get; private set; }
        public Timecode Length { get; private set; }
        public virtual bool IsSubclip() { return false; }
        public bool HasAudio() { return StreamCount(MediaType.Audio) > 0; }
        public int StreamCount(MediaType type) { return _streams.FindAll(s => s.MediaType == type).Count; }

        public MediaStream GetStream(MediaType type, int index)
        {
            return _streams.FindAll(s => s.MediaType == type)[index];
        }

        public AudioStream GetAudioStreamByIndex(int index)
        {
            return (AudioStream)GetStream(MediaType.Audio, index);
        }
    }

    /// <summary>A part of a media file, starting at Start within it.</summary>
    public class Subclip : Media
    {
        public Subclip(Media parent, Timecode start, Timecode length, bool hasVideo = false)
            : base(parent.FilePath, length, hasVideo)
        {
            Start = start;
        }

        public Timecode Start { get; private set; }
        public override bool IsSubclip() { return true; }
    }

    public class MediaPool
    {
        private readonly Dictionary<string, Media> _media = new Dictionary<string, Media>();

        /// <summary>The pool's media for the file, added with one audio stream when it is new.</summary>
        public Media AddMedia(string path)
        {
            Media media;
            if (!_media.TryGetValue(path, out media))
            {
                media = new Media(path, new Timecode(0));
                _media[path] = media;
            }
            return media;
        }
    }

    /// <summary>A time in milliseconds.</summary>
    public class Timecode
    {
        internal static double FrameRate = 30;
        private readonly double _milliseconds;

        public Timecode(double milliseconds) { _milliseconds = milliseconds; }

        public double ToMilliseconds() { return _milliseconds; }

        /// <summary>Whole frames at the project's frame rate, to the nearest frame.</summary>
        public long FrameCount { get { return (long)Math.Round(_milliseconds * FrameRate / 1000.0); } }

        public static bool operator ==(Timecode a, Timecode b)
        {
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null))
                return ReferenceEquals(a, b);
            return a._milliseconds == b._milliseconds;
        }

        public static bool operator !=(Timecode a, Timecode b) { return !(a == b); }
        public override bool Equals(object obj) { return this == (obj as Timecode); }
        public override int GetHashCode() { return _milliseconds.GetHashCode(); }
        public override string ToString() { return _milliseconds.ToString(); }
    }

    /// <summary>
    /// One undoable edit. The stand-in keeps no undo history: it records whether the block that
    /// ended last was cancelled, for the host to tell.
    /// </summary>
    public class UndoBlock : IDisposable
    {
        public UndoBlock(string name) { }

        public bool Cancel { get; set; }
        public static bool LastCancelled { get; private set; }
        public void Dispose() { LastCancelled = Cancel; }
    }
}
