using System;
using System.Windows.Forms;
using Tool.Camera;

namespace Demo
{
    /// <summary>
    /// Provides an offline implementation of an image stream for demo purposes.
    /// </summary>
    public class DemoLib : IImageLib, IImageProducer
    {
        /// <summary>
        /// The player handles all playback and image delivery, and is disposed together with this
        /// instance.
        /// </summary>
        DemoPlayer player;

        /// <summary>
        /// Initializes a new instance of DemoLib.
        /// </summary>
        /// <param name="imagePanel">The control on which to show the image stream.</param>
        public DemoLib(Control imagePanel)
        {
            player = new DemoPlayer(imagePanel);
            // Re-raises the player's images with this instance as sender. When nothing is
            // subscribed, the image is dropped.
            player.NewImage += (sndr, args) =>
            {
                if (NewImage != null)
                    NewImage(this, args);
            };
        }

        /// <summary>
        /// Gets a IPlayback instance to control playback on offline files.
        /// </summary>
        public IPlayback Playback
        {
            get
            {
                return player;
            }
        }

        /// <summary>
        /// Gets a ILiveGrabber instance to control live image stream.
        /// </summary>
        public ILiveGrabber LiveGrabber
        {
            // Callers must handle a null grabber.
            get
            {
                // Live grabber not supported in demo mode
                return null;
            }
        }

        /// <summary>
        /// Sets the exposure time, in microseconds.
        /// </summary>
        /// <param name="exposureTimeUs">The exposure time in microseconds.</param>
        public void SetExposureTimeUs(int exposureTimeUs)
        {
            // No exposure control in demo mode
        }

        /// <summary>
        /// Occurs when a camera alarm condition has occurred.
        /// </summary>
        public event EventHandler CameraAlarmOcurred;

        /// <summary>
        /// Gets or sets whether a camera alarm condition has occurred. Setting to false resets the alarm.
        /// </summary>
        public bool CameraAlarm
        {
            get
            {
                // No alarm support in demo mode
                return false;
            }

            // The value is ignored. CameraAlarmOcurred is never raised by this class, so there is
            // no alarm to reset.
            set
            {

            }
        }

        /// <summary>
        /// Gets total number of image frames that have been missed due to a camera issue. Frames missed will be the count of frames skipped over, not the total number of frames from start.
        /// </summary>
        public int MissedFrames
        {
            get
            {
                // No dropped frames in demo mode
                return 0;
            }
        }

        #region IDisposable Implementation

        public void Dispose()
        {
            // Blocks until any AVI loading has stopped and the player's play loop has exited.
            player.Dispose();
        }

        #endregion

        /// <summary>
        /// Occurs when a new image has been read from the loaded AVI file, with arguments providing the read image.
        /// </summary>
        public event EventHandler<NewImageArgs> NewImage;

    }
}
