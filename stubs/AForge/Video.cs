// Stand-in for the AForge.Video types that DemoPlayer uses with AForge's FileVideoSource;
// AForge.NET is not served by the package registry here. Written from DemoPlayer's calls.
using System;
using System.Drawing;

namespace AForge.Video
{
    /// <summary>
    /// Handles a new frame read from a video source.
    /// </summary>
    public delegate void NewFrameEventHandler(object sender, NewFrameEventArgs eventArgs);

    /// <summary>
    /// Handles the end of a video source's reading, with the reason it ended.
    /// </summary>
    public delegate void PlayingFinishedEventHandler(object sender, ReasonToFinishPlaying reason);

    /// <summary>
    /// Handles an error reported by a video source.
    /// </summary>
    public delegate void VideoSourceErrorEventHandler(object sender, VideoSourceErrorEventArgs eventArgs);

    /// <summary>
    /// The reason a video source finished.
    /// </summary>
    public enum ReasonToFinishPlaying
    {
        /// <summary> All frames of the stream were read. </summary>
        EndOfStreamReached,

        /// <summary> Reading was stopped by SignalToStop or Stop. </summary>
        StoppedByUser,

        /// <summary> The source could not be read. </summary>
        VideoSourceError
    }

    /// <summary>
    /// Arguments of the NewFrame event, providing the frame read.
    /// </summary>
    public class NewFrameEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of NewFrameEventArgs.
        /// </summary>
        /// <param name="frame">The frame read, as a 24bpp RGB bitmap.</param>
        public NewFrameEventArgs(Bitmap frame)
        {
            Frame = frame;
        }

        /// <summary>
        /// Gets the frame read; it is disposed once the event handlers return.
        /// </summary>
        public Bitmap Frame { get; private set; }
    }

    /// <summary>
    /// Arguments of the VideoSourceError event, describing the error.
    /// </summary>
    public class VideoSourceErrorEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of VideoSourceErrorEventArgs.
        /// </summary>
        /// <param name="description">The description of the error.</param>
        public VideoSourceErrorEventArgs(string description)
        {
            Description = description;
        }

        /// <summary>
        /// Gets the description of the error.
        /// </summary>
        public string Description { get; private set; }
    }
}
