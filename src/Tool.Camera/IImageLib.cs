using System;

namespace Tool.Camera
{
    /// <summary>
    /// The image library of a camera: playback of offline files, the live image stream and camera control.
    /// </summary>
    public interface IImageLib : IDisposable
    {
        /// <summary>
        /// Gets a IPlayback instance to control playback on offline files.
        /// </summary>
        IPlayback Playback { get; }

        /// <summary>
        /// Gets a ILiveGrabber instance to control live image stream.
        /// </summary>
        ILiveGrabber LiveGrabber { get; }

        /// <summary>
        /// Sets the exposure time, in microseconds.
        /// </summary>
        /// <param name="exposureTimeUs">The exposure time in microseconds.</param>
        void SetExposureTimeUs(int exposureTimeUs);

        /// <summary>
        /// Occurs when a camera alarm condition has occurred.
        /// </summary>
        event EventHandler CameraAlarmOcurred;

        /// <summary>
        /// Gets or sets whether a camera alarm condition has occurred. Setting to false resets the alarm.
        /// </summary>
        bool CameraAlarm { get; set; }

        /// <summary>
        /// Gets total number of image frames that have been missed due to a camera issue.
        /// </summary>
        int MissedFrames { get; }
    }
}
