using System;
using System.Collections.Generic;
using System.Linq;

namespace PluralEyes
{
    /// <summary>
    /// A PluralEyes project as written to and read from the .p4p file
    /// </summary>
    public class Project
    {
        // Optional
        public ProjectInfo projectInfo;
        // Required
        public ImportInfo importInfo;
        // Required
        public VideoProperties videoProperties;
        // Required
        public List<MediaFile> mediaFiles;
        // Required
        public List<ClipGroup> clipGroups;
        // Optional
        public List<Clip> clips;
        // Optional
        public List<Track> tracks;

        /// <summary>
        /// Create an empty project
        /// </summary>
        /// <param name="initialize">
        /// False if project is intended to be deserialized from
        /// file into an object.
        /// </param>
        public Project(bool initialize = false)
        {
            // ProjectInfo is always created, so it is present even when the project is only a
            // target for deserialization.
            projectInfo = new ProjectInfo(initialize);
            // Without initialize the lists stay null, and the lookup methods below throw if their
            // list is absent.
            if (initialize)
            {
                projectInfo = new ProjectInfo(initialize);
                importInfo = new ImportInfo();
                videoProperties = new VideoProperties();
                mediaFiles = new List<MediaFile>();
                clipGroups = new List<ClipGroup>();
                clips = new List<Clip>();
                tracks = new List<Track>();
            }
        }
        public Track getTrackFromId(string trackId)
        {
            if (trackId == null)
            {
                return null;
            }
            foreach (Track track in tracks)
            {
                if (track.trackId == trackId)
                {
                    return track;
                }
            }
            return null;
        }

        /// <summary>
        /// Linear search; the first clip with a matching id wins.
        /// </summary>
        public Clip getClipFromId(string clipId)
        {
            if (clipId == null)
            {
                return null;
            }
            foreach (Clip clip in clips)
            {
                if (clip.clipId == clipId)
                {
                    return clip;
                }
            }
            return null;
        }

        public ClipGroup getClipGroupFromId(string clipGroupId)
        {
            if (clipGroupId == null)
            {
                return null;
            }
            foreach (ClipGroup clipg in clipGroups)
            {
                if (clipg.clipGroupId == clipGroupId)
                {
                    return clipg;
                }
            }
            return null;
        }

        public MediaFile getMediaFileFromId(string mediaFileId)
        {
            if (mediaFileId == null)
            {
                return null;
            }
            foreach (MediaFile mf in mediaFiles)
            {
                if (mf.id == mediaFileId)
                {
                    return mf;
                }
            }
            return null;
        }
    }
    
    public class ProjectInfo
    {
        // Optional
        public string projectType;
        // Optional
        public int[] projectVersion;
        // Optional - a new GUID for each created project
        public string projectId;
        // Optional
        public long projectRevisionNo;

        /// <summary>
        /// Create project info with fields filled in to default
        /// </summary>
        /// <param name="initialize">
        /// False if project info is to be deserialized from file
        /// </param>
        public ProjectInfo(bool initialize = false)
        {
            if (initialize)
            {
                projectType = "PluralEyes";
                // The format version written to every new project file.
                int[] version = { 4, 1, 0 };
                projectVersion = version;
                // A fresh id on each export, so two exports of the same timeline differ here.
                projectId = Guid.NewGuid().ToString();
                projectRevisionNo = 0;
            }
        }
    }

    // ImportInfo
    // Information about the host application the project was exported from,
    // such as its name, version, project url and export url.
    public class ImportInfo
    {
        // Required
        public string hostName;
        public int[] hostVersion;
        public string hostProjectURL;

        public HostImportContext hostImportContext;

        public bool isProjectEdited;
    }
        

    public class HostImportContext
    {
        public string exportURL;
    }

    /// <summary>
    /// Information about a media file on disk. The same media path can
    /// appear multiple times, e.g. if multiple multi-channel masters
    /// are spanned by a clip, or if a master video is the source of
    /// subclips on two different tracks. But, the media ID remains the same.
    /// </summary>
    public class MediaFile
    {
        // Required
        // Unique id for each media file
        public string id;
        // Required
        // URL absolute path to the media file on disk.
        public string mediaURL;
        public string mediaType;
        // Optional
        // e.g. driftCorrected
        public string derivedType;
        // Optional - Not used by PE4Vegas
        public List<string> srcMediaFileIds;
        // Required
        public MediaProperties mediaProperties;

    }

    /// <summary>
    /// Media properties
    /// </summary>
    public class MediaProperties
    {
        public Time duration;
        public AudioProperties audioProperties;
        public VideoProperties videoProperties;
    }

    public class AudioProperties
    {
    }

    public class VideoProperties
    {
        public Time framePeriod;
        /// <summary>
        /// Get a frame period from a (possibly non-drop, i.e. fractional) frame rate
        /// in frames per second
        /// </summary>
        /// <param name="f">The frame rate</param>
        /// <returns>The frame period</returns>
        /// Static method of class VideoProperties
        public static Time FrameRateToPeriod(double f)
        {
            // NTSC non-drop fractional frame rates
            double fractionalFrameRate = 1001.0 * f / 1000.0;

            // Is the input frame rate within rounding error 
            // of an integer frame rate?
            double differenceFromInteger = f - Math.Floor(f + 0.5);

            // Is the non-drop fractional frame rate closer to integer
            // than the input frame rate from the input frame rate?  
            double differenceFromInteger1001 = fractionalFrameRate -
                Math.Floor(fractionalFrameRate + 0.5);
            
            // Return the integer frame period
            if (differenceFromInteger == 0.0)
                return new Time(1, (long)f);

            // Return the integer millisecond frame period
            else if (Math.Abs(differenceFromInteger)
                < Math.Abs(differenceFromInteger1001))
                return new Time(1000, (long)Math.Round(f*1000.0));

            // Return the non-integer non-drop(fractional) frame period
            else
            {
                // round nom to nearest integer
                long nom = (long)Math.Floor(fractionalFrameRate + 0.5);
                // Otherwise it is 1001 over 1000 times the rounded rate, e.g. 29.97 gives
                // 1001/30000.
                return new Time(1001, 1000 * nom);
            }
        } // FrameRateToPeriod()
    }

    public class Time
    {
        public long value;
        public long timescale;

        /// <summary>
        ///  Create a time value with the value numerator and timescale denominator
        ///  in the usual sense
        /// </summary>
        /// <param name="_value">Numerator of rational representation</param>
        /// <param name="_timescale">Denominator of rational representation</param>
        public Time(long _value, long _timescale)
        {
            value = _value;
            timescale = _timescale;
        }

        /// <summary>
        /// Multiply a time, interpreted as a rational number over timescale, by an integer
        /// </summary>
        /// <param name="x">the integer to multiply with the probably
        /// rational frame period to obtain a time in sequence time</param>
        /// <returns></returns>
        public static Time operator*(Time t, long x)
        {
            // The timescale is kept and only the value scaled, e.g. 1001/30000 × 90 = 90090/30000;
            // large frame counts can overflow the long product.
            return new Time(t.value*x, t.timescale);
        }

        /// <summary>
        /// Swap multiplication symmetry
        /// </summary>
        /// <param name="x">frame number on timeline</param>
        /// <param name="t">frame period</param>
        /// <returns>frame period times frame number as a time</returns>
        public static Time operator*(long x, Time t)
        {
            return t * x;
        }

        /// <summary>
        /// Convert this time representation with "value" as the numerator
        /// and timescale as a denominator in the usual rational number sense
        /// into a value in milliseconds(sequence time) 
        /// </summary>
        public double ToMilliseconds
        {
            get
            {
                // Example: 90090/30000 gives 3003 ms; a timescale of 0 gives infinity or NaN
                // instead of an exception.
                return value * 1e3 / timescale;
            }
        }
    }

    public class ClipGroup
    {
        public string clipGroupId;
        public string syncState;
        public Time absoluteStart;
    }

    public class Clip
    {
        // Required
        public string clipId;
        public string trackId;
        // Required
        public int clipIndex;
        // Required
        public string clipGroupId;
        // Start of the clip relative to the start of its group
        public Time clipGroupRelStart;

        // In and out points of the clip within its media
        public Time clipIn;
        public Time clipOut;

        public string spanningType;

        // Required
        public List<AVItem> avItems; 
        // Optional
        public ClipDisplayProperties clipDisplayProperties;

        /// <summary>
        /// Initializes a new clip; the AV item list is created if initialize is true.
        /// </summary>
        public Clip(bool initialize = false)
        {
            // Clips built for export need the list; read back, it comes from the file.
            if (initialize)
            {
                avItems = new List<AVItem>();
            }
        }
    }

    public class ClipDisplayProperties
    {
        public string clipName;
        public Time clipDuration;
        public string clipCreationDateTime;
        public string mediaPrepError;
    }

    public class AVItem
    {
        public string videoMediaId;
        public string audioMediaId;
    }

    public class Track
    {
        public string trackId;
        // videoTrack or audioTrack
        public string trackType;
        // Required - Index of the Vegas track
        public int trackIndex;
        public string trackName;

        public AudioProperties audioProperties;
        public VideoProperties videoProperties;

        /// <summary>
        /// Initializes a new track; the property objects are created if initialize is true.
        /// </summary>
        public Track(bool initialize = false)
        {
            if (initialize)
            {
                audioProperties = new AudioProperties();
                videoProperties = new VideoProperties();
            }
        }
    }

    public class ExportSettings
    {
        public string outputModule = "sony.vegas";
    }
}
