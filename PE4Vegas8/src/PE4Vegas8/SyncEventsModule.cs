using PE4;
#if VEGAS14
using ScriptPortal.Vegas;
#else
using Sony.Vegas;
#endif
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
#if VEGAS14
namespace PE4Vegas14
#else
namespace PE4Vegas8
#endif
{
    /// <summary>
    /// Custom exception class for PE4 exceptions
    /// </summary>
    public class MyException : Exception
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="msg">Error message</param>
        public MyException(string msg)
            : base(msg)
        {
        }
    }

    /// <summary>
    /// Custom exception class for PE4 cancels
    /// </summary>
    public class CancelException : Exception
    {
        /// <summary>
        /// Carries no message; the handler shows a fixed "Cancelled" box and rolls back the undo
        /// block.
        /// </summary>
        public CancelException()
            : base(null)
        {
        }

    }

    /// <summary>
    /// Module for synchronizing clips, except there is no GUI
    /// so it just syncs the audio clips on the timeline tracks.
    /// The PluralEyes 4 GUI is launched to do the synchronization.
    /// </summary>
    public class SyncEventsModule : ILogable
    {

        protected Vegas _vegas;
        protected bool _bNoneSelected;

        /// <summary>
        /// Default base path for exported log files, etc.
        /// </summary>
        protected string _defaultBasePath;

        /// <summary>
        /// File path for the log file
        /// </summary>
        protected string _logFilePath;

        /// <summary>
        /// True if log file available; false otherwise
        /// </summary>
        protected bool _logAvailable;

        /// <summary>
        /// Created in the constructor; the host attaches the click handler through SetHandler.
        /// </summary>
        private readonly CustomCommand _myToolCommand;

        public SyncEventsModule()
        {
            _bNoneSelected = false;
            _myToolCommand = new CustomCommand(
                CommandCategory.Tools,
                "PluralEyes4Command");
            _vegas = null;
            _logAvailable = false;
        }

        /// <summary>
        /// Handler for user cancellation (which is not exceptional)
        /// </summary>
        private static void CancelExceptionHandler()
        {
            MessageBox.Show("Cancelled", "PluralEyes",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
        }

        /// <summary>
        /// Generates a name for log file path
        /// Valid log messages from PE3W are preserved even if a later crash occurs
        /// </summary>
        /// <returns>An unoccupied log file path in the base path directory</returns>
        public string CreateLogPath()
        {
            // Log files are numbered pluraleyes-vegas-000.log upward in the base directory, so
            // earlier runs' logs are kept.
            string basePattern = "pluraleyes-vegas-";

            // A new directory holds no logs yet, so numbering starts at 000 without scanning.
            if (!Directory.Exists(_defaultBasePath))
            {
                Directory.CreateDirectory(_defaultBasePath);
                // The base path is concatenated directly, so it must end in a separator, as
                // Path.GetTempPath() does.
                return _defaultBasePath + basePattern + "000.log";
            }

            string[] existingLogFilePaths =
                Directory.GetFiles(_defaultBasePath, basePattern + "???.log");
            int iMax = -1;
            foreach (string path in existingLogFilePaths)
            {
                string fileName = Path.GetFileNameWithoutExtension(path);
                // Names too short to carry three digits after the prefix are skipped; names whose
                // digits do not parse are ignored.
                if (fileName.Length >= basePattern.Length + 3)
                {
                    fileName = fileName.Substring(basePattern.Length, 3);
                    int iPath;
                    bool success = Int32.TryParse(fileName, out iPath);
                    if ( success )
                    {
                        iMax = Math.Max(iPath, iMax);
                    }
                }
            }
            // One past the highest existing number, e.g. 000 and 004 on disk give 005; with none
            // found, -1 becomes 000.
            iMax++;
            // Capped at 999, so once 999 exists every later run reuses that file name.
            iMax = Math.Min(iMax, 999);
            return _defaultBasePath + basePattern + iMax.ToString("D3") + ".log";
        }

        /// <summary>
        /// Gets the In and Out points corresponding to the start and end of the
        /// event. The In point is the take offset, plus the subclip start if the media
        /// is a subclip; the Out point is the In point plus the event length.
        /// (There is no corresponding Vegas function, so implement this function at the sync module level.)
        /// </summary>
        /// <param name="evnt" type="TrackEvent">
        /// <para>
        /// Track event with a audio clip
        /// </para>
        /// </param>
        /// <param name="inPoint" type="out System.long">
        /// <para>
        /// Value equal to the media start offset Vegas property
        /// </para>
        /// </param>
        /// <param name="outPoint" type="out System.long">
        /// <para>
        /// Value equal to the inPoint plus the event length
        /// </para>
        /// </param>
        /// <returns>
        /// true if the event length equals the media length
        /// </returns>
        public bool GetInOutPoints(TrackEvent evnt,
            out long inPoint,
            out long outPoint)
        {
            // In and out points are counted in project frames, not milliseconds.
            var media = evnt.ActiveTake.Media;
            inPoint = evnt.ActiveTake.Offset.FrameCount;
            // For a subclip the take offset is relative to the subclip, so the subclip start is
            // added to reach the position in the underlying file.
            if (media.IsSubclip())
            {
                var subclip = (Subclip)media;
                inPoint += subclip.Start.FrameCount;
            }
            // Example: offset 10, subclip start 100 and length 50 frames give in 110 and out 160.
            outPoint = inPoint + evnt.Length.FrameCount;

            // The result reports whether the event covers the whole media; callers may ignore it.
            return (evnt.Length == evnt.ActiveTake.Media.Length);
        }

        /// <summary>
        /// Gets the full path to the media contained by the specified event or 
        /// an empty string if the event does not have a media element path.
        /// </summary>
        /// <param name="evnt">The event to check (non-null).</param>
        /// <returns>The full path to the media element (or empty string).</returns>
        public string GetMediaFilePath(TrackEvent evnt)
        {
            string path = "";
            // Only the active take's path is used; an event with no active take yields an empty
            // string.
            foreach (Take take in evnt.Takes)
            {
                if (take.IsActive)
                {
                    path = take.MediaPath;
                    break;
                }
            }
            return path;
        }
        
        /// <summary>
        /// Counts the events in a trackevent group that are on video tracks.
        /// </summary>
        /// <param name="group">The group to check (non-null).</param>
        /// <returns>The number of events in the group that are on a video track.</returns>
        public int CountVideoTracksInGroup(TrackEventGroup group)
        {
            int numVideoClipsInGroup = 0;
            // Every group member is counted, including the audio event itself if it sits on a
            // video track.
            foreach (TrackEvent evnt in group)
            {
                if (evnt.Track.IsVideo())
                {
                    numVideoClipsInGroup++;
                }
            }
            return numVideoClipsInGroup;
        }

        /// <summary>
        /// Construct a .p4p PluralEyes project corresponding to current timeline in Vegas
        /// Side effect: populate dictionaries that record the mapping from pe3w clip(TrackEvent) and project file path (string)
        /// </summary>
        /// <param name="clipIdToTrackEventMap">Mapping from pe3w clip id to Vegas TrackEvent</param>
        /// <param name="trackEventToClipIdMap">Mapping from Vegas TrackEvent to pe3w clip id</param>
        /// <param name="trackIdToVegasTrackMap">Mapping from pe3w track id to Vegas Track</param>
        /// <param name="vegasTrackToTrackIdMap">Mapping from Vegas Track to pe3w track id</param>        
        public PluralEyes.Project VegasToPluralEyesProject(string exportPath,
            Dictionary<string, TrackEvent> clipIdToTrackEventMap, Dictionary<TrackEvent, string> trackEventToClipIdMap,
            Dictionary<string, Track> trackIdToVegasTrackMap, Dictionary<Track, string> vegasTrackToTrackIdMap)
        {
            // Builds the exported project and, as it goes, fills the four maps so the result read
            // back can be applied to the same tracks and events.
            var pe_project = new PluralEyes.Project(true);

            var mediaPathToMediaFileMap = new Dictionary<string, PluralEyes.MediaFile>();
            List<TrackEventGroup> addedGroups = new List<TrackEventGroup>();
            pe_project.importInfo.hostName = "Vegas";

            // The host version is split on spaces, dots and parentheses, and pieces 1, 2 and 5 are
            // taken as major, minor and build.
            string[] versionStringComponents = _vegas.Version.Split(' ', '.', '(', ')');
            // A version string in an unexpected shape is only logged; the export continues without
            // host version or export URL.
            try
            {
                int[] hostVersion = { Int32.Parse(versionStringComponents[1]),
                                    Int32.Parse(versionStringComponents[2]),
                                    Int32.Parse(versionStringComponents[5]) };
                pe_project.importInfo.hostVersion = hostVersion;

                pe_project.importInfo.hostImportContext = new PluralEyes.HostImportContext();
                var exportUri = new Uri(exportPath);
                pe_project.importInfo.hostImportContext.exportURL = exportUri.AbsoluteUri;
                pe_project.importInfo.isProjectEdited = false;
            }
            catch(Exception e)
            {
                LogStringWithTimestamp("Vegas version string not in expected format:" + _vegas.Version + "\n");
                LogStringWithTimestamp("leading to exception:" + e + "\n");
            }

            // projectURL
            {
                // Throws if the project has no file path; the caller rejects unsaved projects
                // before calling this.
                var projectUrl = new Uri(_vegas.Project.FilePath);
                pe_project.importInfo.hostProjectURL = projectUrl.AbsoluteUri;
            }

            // Frame period and frame rate
            PluralEyes.Time framePeriod =
                PluralEyes.VideoProperties.FrameRateToPeriod(_vegas.Project.Video.FrameRate);
            // Every time in the project is a frame count times this period, so all clip times
            // share its timescale.
            pe_project.videoProperties.framePeriod = framePeriod;
            // Clip and track ids start at 1 and are numbered in the order they are visited on the
            // timeline.
            int iClip = 1;
            int iTrack = 1;
            
            // Iterate over tracks on timeline
            foreach (Track vegasTrack in _vegas.Project.Tracks)
            {
                // Created lazily, so an audio track with no events is never exported and gets no
                // id.
                PluralEyes.Track thisPE3WTrack = null;

                // Only deal with audio tracks
                if (vegasTrack.IsAudio())
                {
                    // Iterate over all the events(clips) in the timeline track
                    foreach (TrackEvent vegasEvent in vegasTrack.Events)
                    {
                        // If this event is grouped and already has been added due to a previous event, then skip it
                        if (vegasEvent.IsGrouped && (addedGroups.Contains(vegasEvent.Group)))
                            continue;

                        // Get the media path of this event
                        string mediaPath = GetMediaFilePath(vegasEvent);

                        // The group check is applied only to audio events, and only a count of
                        // video members above one rejects a group.
                        int numVideoClipsInGroup = vegasEvent.IsGrouped ? CountVideoTracksInGroup(vegasEvent.Group) : 0;

                        // If the clip is grouped with more than one video clip, then throw an exception
                        if (vegasEvent.IsGrouped && numVideoClipsInGroup > 1)
                        {    
                            string ex_msg = string.Format("An unexpected group structure was found for an audio clip:\n\n  {0}\n\n" +
                            " - the clip was grouped with more than one other clip, or\n" +
                            " - the clip was grouped with another audio clip\n\n" +
                            "Before synchronizing, each audio clip should be grouped with at most one video clip", mediaPath);
                            throw new MyException(ex_msg);
                        }

                        // Have we seen this track before? If not, construct it
                        if (thisPE3WTrack == null)
                        {
                            LogStringWithTimestamp("Processing track " + vegasTrack.Name + "\n");
                            // Track type is taken from the first exported event on the track,
                            // counting video reached through its group.
                            thisPE3WTrack = new PluralEyes.Track(false);
                            thisPE3WTrack.trackId = "track" + iTrack.ToString();
                            iTrack++;
                            thisPE3WTrack.trackType = HasVideo(vegasEvent) ? "videoTrack" : "audioTrack";
                            thisPE3WTrack.trackIndex = vegasTrack.Index;
                            thisPE3WTrack.trackName = vegasTrack.Name;
                            pe_project.tracks.Add(thisPE3WTrack);
                            // Both track maps are keyed by the generated id and Vegas track, so
                            // they stay inverses of each other.
                            trackIdToVegasTrackMap[thisPE3WTrack.trackId] = vegasTrack;
                            vegasTrackToTrackIdMap[vegasTrack] = thisPE3WTrack.trackId;
                        }


                        // For each event/clip first create the Vegas info
                        var thisPE3WClip = new PluralEyes.Clip(true);
                        {
                            thisPE3WClip.clipId = "clip" + iClip;
                            thisPE3WClip.clipIndex = vegasEvent.Index;
                            // Both maps record the clip as being from the audio clip, since that is what appears in the .p4p file
                            clipIdToTrackEventMap[thisPE3WClip.clipId] = vegasEvent;
                            trackEventToClipIdMap[vegasEvent] = thisPE3WClip.clipId;
                            if (vegasEvent.IsGrouped)
                            {
                                // No need to process group again
                                addedGroups.Add(vegasEvent.Group);
                            }
                            pe_project.clips.Add(thisPE3WClip);
                        }
                        // Track ID
                        thisPE3WClip.trackId = thisPE3WTrack.trackId;

                        // Clip In and Out point
                        {
                            Int64 inPoint;
                            Int64 outPoint;
                            GetInOutPoints(vegasEvent, out inPoint, out outPoint);
                            thisPE3WClip.clipIn = framePeriod * inPoint;
                            thisPE3WClip.clipOut = framePeriod * outPoint;
                        }

                        // Clip Group
                        var thisPE3WClipGroup = new PluralEyes.ClipGroup();
                        {
                            thisPE3WClipGroup.syncState = "unexamined";
                            // Each clip gets its own group, and group numbers match clip numbers,
                            // so "clip5" sits in "group5".
                            thisPE3WClipGroup.clipGroupId = "group" + iClip;
                            thisPE3WClip.clipGroupId = thisPE3WClipGroup.clipGroupId;
                            pe_project.clipGroups.Add(thisPE3WClipGroup);
                        }

                        // Clip group start
                        {
                            long eventStart = vegasEvent.Start.FrameCount;
                            // The group starts where the event starts on the timeline; a relative
                            // start is left unset here, and on import a missing one counts as 0.
                            thisPE3WClipGroup.absoluteStart = framePeriod * eventStart;
                        }

                        /***** Finishing up: Media info ******/
                        PluralEyes.MediaFile pe3wMediaFile = null;

                        // Construct a MediaFile for the event's media path, if it does not already exist
                        if (mediaPathToMediaFileMap.ContainsKey(mediaPath))
                        {
                            // Retrieve the already-created MediaFile for this path from the map
                            pe3wMediaFile = mediaPathToMediaFileMap[mediaPath];
                        }
                        else
                        {
                            // Create a new MediaFile since one for this event's media path doesn't already exist
                            pe3wMediaFile = new PluralEyes.MediaFile();
                            mediaPathToMediaFileMap[mediaPath] = pe3wMediaFile;

                            // MediaFile Id and URL
                            pe3wMediaFile.id = "media" + iClip;
                            // Throws on an empty or relative path, so an event without an active
                            // take's media path aborts the export.
                            var url = new Uri(mediaPath);
                            pe3wMediaFile.mediaURL = url.AbsoluteUri;

                            // MediaFile Properties
                            pe3wMediaFile.mediaProperties = new PluralEyes.MediaProperties();

                            // MediaFile Properties duration
                            pe3wMediaFile.mediaProperties.duration =
                                framePeriod * vegasEvent.ActiveTake.Media.Length.FrameCount;

                            pe_project.mediaFiles.Add(pe3wMediaFile);
                            
                        }

                        // Construct a PluralEyes AV item for the event
                        PluralEyes.AVItem pe3wAVItem = new PluralEyes.AVItem();
                        // Fill in the AV Item's fields
                        {
                            // Add the video media id if this is a video/av clip
                            if (HasVideo(vegasEvent))
                            {
                                pe3wAVItem.videoMediaId = pe3wMediaFile.id;
                            }
                            
                            pe3wAVItem.audioMediaId = pe3wMediaFile.id;
                            thisPE3WClip.avItems.Add(pe3wAVItem);
                        }

                        // Incremented only after a clip has been fully built, so the clip, group
                        // and media numbers of one pass agree.
                        iClip++;
                    }
                }
            }
            return pe_project;
        }

        /// <summary>
        /// Given a PE3W project, changes times in current EDL to match PE3W project
        /// </summary>
        /// <param name="pe_project"></param>
        /// <param name="clipIdToTrackEventMap">Mapping from pe3w clip id to Vegas TrackEvent</param>
        /// <param name="trackEventToClipIdMap">Mapping from Vegas TrackEvent to pe3w clip id</param>
        /// <param name="trackIdToVegasTrackMap">Mapping from pe3w track id to Vegas Track</param>
        /// <param name="vegasTrackToTrackIdMap">Mapping from Vegas Track to pe3w track id</param>
        public void PluralEyesToVegasProject(PluralEyes.Project pe_project,
            Dictionary<string, TrackEvent> clipIdToTrackEventMap,
            Dictionary<TrackEvent, string> trackEventToClipIdMap,
            Dictionary<string, Track> trackIdToVegasTrackMap,
            Dictionary<Track, string> vegasTrackToTrackIdMap)
        {
            // First delete all the events which are taken out by PE4:
            // PE3W can only remove groups, not move parts out of groups

            // Make a list of the events to remove for each track
            foreach (Track t in _vegas.Project.Tracks)
            {
                // Removals are collected before any change, since the track's event collection
                // cannot change while it is being walked.
                var eventsToRemove = new List<TrackEvent>();
                if (t.IsAudio())
                {
                    foreach (TrackEvent evnt in t.Events)
                    {
                        if (trackEventToClipIdMap.ContainsKey(evnt))
                        {
                            // We've seen events like this before so let's see if it is still in PE4
                            string clipId = trackEventToClipIdMap[evnt];
                            PluralEyes.Clip evntClip = pe_project.getClipFromId(clipId);
                            /* 
                             * All the events which have been seen before but are no longer in PE4
                             * need to be removed from Vegas 
                             */
                            if (evntClip == null)
                            {
                                // Note that since groups are moved as a whole we should delete here
                                if (evnt.IsGrouped)
                                {
                                    foreach (TrackEvent groupEvent in evnt.Group)
                                    {
                                        // Group members may sit on other tracks; each is removed
                                        // from its own track below.
                                        eventsToRemove.Add(groupEvent);
                                    }
                                }
                                else
                                {
                                    eventsToRemove.Add(evnt);
                                }
                                
                            }
                        }
                    }
                    // Remove the events we decided should be removed in the above loop
                    foreach (TrackEvent evntToRemove in eventsToRemove)
                    {
                        // When several audio events of one group are dropped, the same member can
                        // be listed more than once.
                        evntToRemove.Track.Events.Remove(evntToRemove);
                    }
                }
            }

            // Iterate over all the clips in PE4
            foreach (PluralEyes.Clip clip in pe_project.clips)
            {
                TrackEvent evnt = null;

                // Get the event(trackEvent) which is previously mapped on the clip via its clip id
                if (clipIdToTrackEventMap.ContainsKey(clip.clipId))
                {
                    evnt = clipIdToTrackEventMap[clip.clipId];
                }

                // Throw exception if no clip id was added
                if (evnt == null)
                {
                    string ex_msg = string.Format("No track event found for {0}", clip.clipId);
                    throw new MyException(ex_msg);
                }

                // Get the info relevant to the clip's new time/position
                PluralEyes.ClipGroup group = pe_project.getClipGroupFromId(clip.clipGroupId);

                // Throw exception if no group info
                if (group == null)
                {
                    string ex_msg = string.Format("No clip group found for {0} with clip group id {1}", clip.clipId, clip.clipGroupId);
                    throw new MyException(ex_msg);
                }

                // Get the absolute start of the group if any from the clip
                double groupStart = group.absoluteStart != null ? group.absoluteStart.ToMilliseconds : 0;

                // Get the clip's relative start if any
                double clipGroupRelStart = clip.clipGroupRelStart != null ? clip.clipGroupRelStart.ToMilliseconds : 0;

                // Compute the new event time from the clip/group info
                Timecode newEventStart = new Timecode(groupStart + clipGroupRelStart);

                // Only a single AV item per clip can be applied; any other count aborts the whole
                // import.
                if (clip.avItems.Count != 1)
                {
                    string ex_msg = string.Format("Internal error in imported PluralEyes project: {0} media files associated with {1}",
                        clip.avItems.Count, clip.clipId);
                    throw new MyException(ex_msg);
                }

                // Do corresponding actions for audio and video clips
                PluralEyes.AVItem avItem = clip.avItems[0];
                PluralEyes.MediaFile mediaFile = pe_project.getMediaFileFromId(avItem.audioMediaId);

                if (mediaFile == null)
                {
                    string ex_msg = string.Format("Internal error in imported PluralEyes project: no audio file associated with {0}", clip.clipId);
                    throw new MyException(ex_msg);
                }

                // Handle drift corrected clips specially:
                // the audio clip is replaced with a new audio clip constructed from drift corrected audio file
                if (mediaFile.derivedType != null && mediaFile.derivedType == "driftCorrected")
                {
                    var url = new Uri(mediaFile.mediaURL);
                    // For a file URL with a host, LocalPath returns a UNC path starting with
                    // "\\localhost\".
                    string file_path = url.LocalPath;

                    // Vegas doesn't understand "file://localhost/c:/blah", it needs to be "file:///c:/blah"
                    if (url.IsLoopback)
                    {
                        // remove "\\localhost\"
                        int start = "\\\\localhost\\".Length;
                        int pathLength = file_path.Length;
                        file_path = file_path.Substring(start, pathLength - start);
                    }

                    // Make sure the mediapool has the updated version of the file, including the new audio stream
                    // important: must come inside loop because mediapath can change each time after drift correction!
                    Media mediaPoolMedia = _vegas.Project.MediaPool.AddMedia(file_path);

                    // Assertion/testing: drift corrected audio file should only have one audio stream
                    if (!mediaPoolMedia.HasAudio() || mediaPoolMedia.StreamCount(MediaType.Audio) != 1)
                    {
                        string ex_msg = string.Format(
                            "Internal error in imported PluralEyes project: {0} audio streams found in {1}",
                            mediaPoolMedia.StreamCount(MediaType.Audio), url.LocalPath);
                        throw new MyException(ex_msg);
                    }

                    AudioStream stream = mediaPoolMedia.GetAudioStreamByIndex(0);

                    // Throws if the clip has no display properties or no duration, since both must
                    // be present in the file read back.
                    Timecode length = new Timecode(clip.clipDisplayProperties.clipDuration.ToMilliseconds);

                    // Create new audio event in place of event in the original
                    AudioEvent newEvent = new AudioEvent(newEventStart, length);

                    Track eventParentTrack = evnt.Track;

                    // The event must be on a track before a take can be added to it, so removal
                    // and addition come before AddTake.
                    eventParentTrack.Events.Remove(evnt);
                    eventParentTrack.Events.Add(newEvent);

                    newEvent.AddTake(stream);

                    // Without an in point the take keeps the offset Vegas gives it.
                    if (clip.clipIn != null)
                    {
                        newEvent.ActiveTake.Offset = new Timecode(clip.clipIn.ToMilliseconds);
                    }

              }
                else
                {
                    // For non-driftcorrected match the origin of the group to the new time
                    // Note that if this is a video clip, when we match group start then it drags the video clip
                    if (evnt.IsGrouped)
                    {
                        TrackEventGroup evntGroup = evnt.Group;
                        // Every member gets the same start, so grouped audio and video line up
                        // exactly rather than keeping their old offsets.
                        foreach (TrackEvent evntInGroup in evntGroup)
                        {
                            evntInGroup.Start = newEventStart;
                        }
                    }
                    else
                    {
                        evnt.Start = newEventStart;
                    }
                }
            }

            // remove all the empty tracks                                                                               
            {
                List<Track> tracksToRemove = new List<Track>();
                foreach (Track track in _vegas.Project.Tracks)
                {
                    // Tracks emptied by deletions are removed, including tracks of either kind
                    // that were empty before the run.
                    if (track.Events.Count == 0)
                    {
                        tracksToRemove.Add(track);
                    }
                }

                foreach (Track track in tracksToRemove)
                {
                    _vegas.Project.Tracks.Remove(track);
                }
            }
        }

        /// <summary>
        /// Handler when toolbar button is clicked
        /// </summary>
        /// <param name="sender">unused</param>
        /// <param name="args">unused</param>
        // All exceptions caught, log and display
        public void HandleCommandInvoked(object sender,
                                       System.EventArgs args)
        {
            /*
              * All work is done in a single undo block, which is
              * cancelled on errors and on user cancellation.
              */

            using (UndoBlock undoBlock = new UndoBlock("PluralEyes Synchronization"))
            {
                try
                {
                    // The .p4p file is written next to the project file, so an unsaved project
                    // cannot be synchronized.
                    if (_vegas.Project.FilePath == null)
                    {
                        throw new MyException(
                            "Please save the project before running PluralEyes.");
                    }
                    // Configure logging
                    {
                        // The temp path ends with a separator, which CreateLogPath relies on when
                        // building file names.
                        _defaultBasePath = Path.GetTempPath();

                        _logFilePath = this.CreateLogPath();
                        VegasLogger.Init(_logFilePath);

                        // From here on log calls reach the file; calls made before this return
                        // silently.
                        _logAvailable = true;
                        LogStringWithTimestamp("Project path: " + _vegas.Project.FilePath + "\n");
                        LogStringWithTimestamp("PluralEyes version: " + AppInfo.Version() + "\n");
                        LogStringWithTimestamp(Environment.OSVersion.ToString() + "\n");
                        LogStringWithTimestamp("Culture: " + System.Globalization.CultureInfo.CurrentCulture.Name + "\n");
                        LogStringWithTimestamp("_defaultBasePath: " + _defaultBasePath + "\n");


                        LogStringWithTimestamp("Directory setup: start\n");
                    }

                    // Checked before export, so a locked event is never exported and then left
                    // unmoved.
                    if (HasLockedEvents())
                    {
                        throw new MyException("PluralEyes cannot synchronize the project " +
                        "because it contains one or more locked clips.");
                    }

                    LogStringWithTimestamp("_defaultBasePath: " + _defaultBasePath + "\n");
                    // Make sure that _defaultBasePath is not a file 
                    // and, if so, ask the user to rename it
                    {
                        LogStringWithTimestamp("Checking file\n");
                        // The base path must be a directory; a file with that name would make the
                        // log and export steps fail.
                        var fi = new FileInfo(_defaultBasePath);
                        if (fi.Exists)
                        {
                            throw new MyException("There is already a file called\n" +
                                _defaultBasePath + "\nPlease rename it");
                        }
                        LogStringWithTimestamp("Checking directory\n");
                        // Create directory if it doesn't already exist
                        var di = new DirectoryInfo(_defaultBasePath);
                        if (!di.Exists)
                        {
                            di.Create();
                        }
                        LogStringWithTimestamp("Directory setup: finish\n");
                    }

                    // Exit if an instance of PE4 is currently running
                    bool isPE4Running = System.Diagnostics.Process.GetProcessesByName(AppInfo.ProductName).Length > 0;
                    if (isPE4Running)
                    {
                        throw new MyException("Please close the " + AppInfo.ProductName + " application before running this extension");
                    }

                    string vegasFile = _vegas.Project.FilePath;

                    // Example: C:\p\show.veg gives C:\p\show.p4p, overwriting any earlier export.
                    string pe4ProjectPath = Path.GetDirectoryName(vegasFile)
                    + Path.DirectorySeparatorChar
                        + Path.GetFileNameWithoutExtension(vegasFile)
                        + ".p4p";

                    var clipIdToTrackEventMap = new Dictionary<string, TrackEvent>();
                    var trackEventToClipIdMap = new Dictionary<TrackEvent, string>();
                    var trackIdToVegasTrackMap = new Dictionary<string,  Track>();
                    var vegasTrackToTrackIdMap = new Dictionary<Track, string>();

                    // The maps tie exported ids to live Vegas objects and must be passed unchanged
                    // to the import step.
                    var pe3wProject = VegasToPluralEyesProject(pe4ProjectPath, clipIdToTrackEventMap,trackEventToClipIdMap,trackIdToVegasTrackMap,vegasTrackToTrackIdMap);

                    // ------------------------- Begin writing .p4p ------------------------ //
                    {
                        LogStringWithTimestamp("Writing project to" + pe4ProjectPath + "\n");
                        var pe4ProjectParams = new fastJSON.JSONParameters();
                        // Leave out fields that are null
                        pe4ProjectParams.SerializeNullValues = false;

                        // Without type extensions the JSON stays plain, and reading it back relies
                        // on the target types given in code.
                        pe4ProjectParams.UseExtensions = false;
                        // Write the project as JSON
                        using (var pe3wFile = new StreamWriter(pe4ProjectPath))
                        {
                            pe3wFile.Write(fastJSON.JSON.ToNiceJSON(pe3wProject, pe4ProjectParams));
                        }
                    }
                    // ------------------------- End writing .p4p ------------------------ //

                    DateTime processStartTime = DateTime.Now;

                    // --------------- Begin launching and monitoring PluralEyes --------------- //
                    {

                        // Run the process with the project as parameter
                        // Wait for it to finish
                        // Check the modification time of the .p4p to see if PluralEyes changed it
                            
                        try
                        {
                            string modulePath = System.Reflection.Assembly.GetAssembly(
                                typeof(SyncEventsModule)).Location;
                            string moduleDir = Path.GetDirectoryName(modulePath);

                            System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo();
                            // The sync executable is expected in the same folder as this
                            // extension's assembly.
                            startInfo.FileName = moduleDir + Path.DirectorySeparatorChar + "PluralEyes 4.exe";
                            // Quoted so that a project path containing spaces is passed as one
                            // argument.
                            startInfo.Arguments = '"' + pe4ProjectPath + '"';
                            startInfo.UseShellExecute = false;

                            LogStringWithTimestamp(string.Format("Module location - {0}\n", modulePath));
                            LogStringWithTimestamp(string.Format("startInfo.FileName - {0}\n", startInfo.FileName));
                            LogStringWithTimestamp(string.Format("startInfo.Arguments - {0}\n", startInfo.Arguments));


                            LogStringWithTimestamp("Starting " + startInfo.FileName + "\n");
                            using (System.Diagnostics.Process proc = System.Diagnostics.Process.Start(startInfo))
                            {
                                // Blocks the host until the sync application exits.
                                proc.WaitForExit();
                                LogStringWithTimestamp("PluralEyes finished\n");

                                var writeTime = File.GetLastWriteTime(pe4ProjectPath);
                                // An unchanged file means nothing was synchronized; the return
                                // still commits the undo block, which holds no edits.
                                if (writeTime <= processStartTime)
                                {
                                    LogStringWithTimestamp("PluralEyes project not modified\n");
                                    return;
                                }

                                // Create JSON Parameters 
                                var pe4ProjectParams = new fastJSON.JSONParameters();
                                pe4ProjectParams.UseExtensions = false;
                                // We won't use anything but the Project class
                                // It guarantees here parameter-less constructors were used
                                pe4ProjectParams.ParametricConstructorOverride = true;

                                // Create a PE3W project from the pe3w_project
                                using (var pe3wStreamReader = new StreamReader(pe4ProjectPath))
                                {

                                    var fileContents = pe3wStreamReader.ReadToEnd();

                                    // Deserialize from Json file to Project
                                    pe3wProject = fastJSON.JSON.ToObject<PluralEyes.Project>(fileContents, pe4ProjectParams);
                                }

                                // Edits happen inside the undo block; an exception here is logged
                                // by the catch below and rethrown, which cancels the block.
                                PluralEyesToVegasProject(pe3wProject, clipIdToTrackEventMap, trackEventToClipIdMap, trackIdToVegasTrackMap, vegasTrackToTrackIdMap);

                            }
                        }
                        catch (Exception e)
                        {
                            LogStringWithTimestamp("PE3W: exception in module/entry point\n");
                            LogStringWithTimestamp(e.Message);
                            throw;
                        }

                        LogStringWithTimestamp("PE3W: finish\n");
                    }
                    // --------------- End launching and monitoring of PluralEyes --------------- //
                }
                catch (CancelException)
                {
                    // Cancelling the block rolls back every change made in this run.
                    CancelExceptionHandler();
                    // it acts as if the synchronization transaction didn't happen
                    undoBlock.Cancel = true;
                } 
                catch (Exception e)
                {
                    MyExceptionHandler(e);
                    // Any other failure is shown to the user and all edits are rolled back.
                    undoBlock.Cancel = true;
                }
            }
        }

        /// <summary>
        /// Get whether the event has video, either on its track or
        /// if it's grouped with another clip.
        /// </summary>
        /// <param name="evnt"></param>
        /// <returns></returns>
        public bool HasVideo(TrackEvent evnt)
        {
            // An ungrouped event is judged by itself; a grouped one counts as having video if any
            // member is video.
            TrackEventGroup eventGroup = evnt.Group;
            if (eventGroup == null)
            {
                return evnt.IsVideo();
            }
            else
            {
                foreach (TrackEvent groupEvent in eventGroup)
                {
                    if (groupEvent.IsVideo())
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Logs a message to disk. No current guarantees on writing/flushing log file
        /// to disk writes immediately
        /// </summary>
        /// <param name="msg">the message to log</param>
        public void LogString(string msg)
        {
            // Messages sent before logging is set up are dropped.
            if (!_logAvailable)
            {
                return;
            }
            VegasLogger.Info(msg);
        } // LogString()

        /// <summary>
        /// Logs a message with a timestamp of the event to disk
        /// </summary>
        /// <param name="msg">The message to log</param>
        public void LogStringWithTimestamp(string msg)
        {
            DateTime now = DateTime.Now;
            // Local time, e.g. "2024-03-05 14:07:09 ", with month, day and time padded to two
            // digits.
            string format = "{0:####}-{1:00}-{2:00} {3:00}:{4:00}:{5:00} ";
            string timestamp = 
                String.Format(format, now.Year, now.Month, now.Day, 
                    now.Hour, now.Minute, now.Second);
            LogString(timestamp + msg);
        } // LogStringWithTimestamp()

        /// <summary>
        /// Display the exception's error message and, if possible,
        /// log the error message 
        /// </summary>
        /// <param name="e">The exception</param>
        public void MyExceptionHandler(Exception e)
        {
            // The message box is always shown; logging happens only once the log is set up.
            MessageBox.Show(e.Message, "PluralEyes Error",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            if (_logAvailable)
            {
                LogStringWithTimestamp("Exception: " + e.Message + "\n");
            }
        } // MyExceptionHandler()

        /// <summary>
        /// Check all tracks for any locked track events
        /// </summary>
        /// <returns>True if any locked track event was found</returns>
        public bool HasLockedEvents()
        {
            foreach (Track track in _vegas.Project.Tracks)
            {
                foreach (TrackEvent evnt in track.Events)
                {
                    if (evnt.Locked)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public CustomCommand SetHandler(CustomCommand aCommand)
        {
            // Every call attaches the handler again, so one command registered twice runs it twice
            // per click.
            aCommand.Invoked += HandleCommandInvoked;
            return aCommand;
        }

        /// <summary>
        /// Set the _vegas data member to a reference this window instance's vegas
        /// </summary>
        /// <param name="vegas">Vegas to make this class's _vegas field refer to</param>
        public void SetVegas(Vegas vegas)
        {
            _vegas = vegas;
        }
    }
}
