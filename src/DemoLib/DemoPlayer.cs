using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Reflection;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using log4net;
using AForge.Video;
using AForge.Video.DirectShow;
using Tool.Camera;

namespace Demo
{
    /// <summary>
    /// The DemoPlayer class provides playback functionality on offline AVI files.
    /// </summary>
    class DemoPlayer : IPlayback
    {
        /// <summary> The size of the video frames </summary>
        private readonly Size frameSize = new Size(659, 494);
         /// <summary> Application log </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary> List of frames from currently loaded AVI (if one is loaded) </summary>
        private List<Frame> frames = new List<Frame>();

        /// <summary> Currently loaded AVI path, or "--" if none is loaded </summary>
        private string sequenceSource = "--";

        /// <summary> Currently loaded frame index </summary>
        private int currentFrameIndex = 0;
        
        /// <summary> Time that each frame is shown when in slowmotion mode, in milliseconds </summary> 
        private int slowmoFrameIntervalMs = 100;

        /// <summary> Time that each frame is shown when not in slowmotion mode, in milliseconds </summary> 
        private int regularFrameIntervalMs = 10;

        /// <summary> Playback state </summary>
        private PlaybackState currentState = PlaybackState.EMPTY;

        /// <summary> EventWaitHandle read by the play thread loop. Set flags the play thread to play, reset flags it to pause. </summary>
        private EventWaitHandle play = new EventWaitHandle(false, EventResetMode.ManualReset);

        /// <summary> EventWaitHandle that is set (meaning true) by the play thread when playback is paused, and reset (false) when playback is active. </summary>
        private EventWaitHandle paused = new EventWaitHandle(false, EventResetMode.ManualReset);

        /// <summary> EventWaitHandle that is set when loading of an AVI file has finished, and is reset while an AVI file is being loaded. </summary>
        private EventWaitHandle doneLoading = new EventWaitHandle(true, EventResetMode.ManualReset);

        /// <summary> Task holding thread executing play loop </summary>
        private Task playTask;

        /// <summary> Flag set to true when playback driver is disposing and object state should no longer be updated. </summary>
        private bool disposing;
        /// <summary>
        /// Volatile because it is set on the caller's thread and read in the AForge decoding
        /// callbacks.
        /// </summary>
        private volatile bool abortLoading;

        private bool slowmotion;

        // AForge
        private FileVideoSource videoSource;

        /// <summary>
        /// Index of the next placeholder the decoder fills. Frames are filled strictly in decode
        /// order.
        /// </summary>
        private int nextLoadedFrameIndex = 0;


        /// <summary> Control on which to show the played frame images. </summary>
        private Control imagePanel;

        /// <summary>
        /// Image shown in REVIEW state, loaded from a BMP.
        /// </summary>
        private Bitmap loadedImage;

        /// <summary>
        /// Conversion buffer reused across calls. Callers always get a clone, never this bitmap.
        /// </summary>
        private Bitmap grayscaleImage;


        /// <summary>
        /// Occurs when the player's state changes -- specifically, when the playback state or sequence source changes.
        /// </summary>
        public event EventHandler StateChanged;

        /// <summary>
        /// Occurs when the frame sequence restarts (such as when the current frame index resets to 0 after reaching the end).
        /// </summary>
        public event EventHandler FrameSequenceRestarted;

        /// <summary>
        /// Initializes a new instance of the DemoPlayer class.
        /// </summary>
        /// <param name="imagePanel">The control on which to display the frames.</param>
        public DemoPlayer(Control imagePanel)
        {
            this.imagePanel = imagePanel;

            // The play loop polls the play handle in 100 ms slices so it notices disposing. While
            // play is reset, it sets paused, and Pause and Eject wait for that.
            playTask = new Task(() =>
            {
                while (!disposing)
                {
                    if (play.WaitOne(100))
                    {
                        // Paused stays reset until a whole iteration, including its sleep, has
                        // finished. A pause request is acknowledged only between frames.
                        paused.Reset();

                        IncrementCurrentFrameIndex();
                        // Blocks until the next frame is decoded, so playback never runs ahead of
                        // the loader. The bitmap is not used here.
                        WaitForImage();

                        // Display is marshalled to the UI thread without blocking the loop.
                        // Disposing is checked again because the call may run after Dispose has
                        // started.
                        imagePanel.BeginInvoke(new MethodInvoker(() =>
                        {
                            if (!disposing)
                                DisplayFrame();
                        }));

                        // Read on every frame, so a change to Slowmotion applies from the next
                        // frame on. At 10 ms per frame, 300 frames take at least 3 seconds, plus
                        // any decoding waits.
                        Thread.Sleep(slowmotion ? slowmoFrameIntervalMs : regularFrameIntervalMs);
                    }
                    else
                        paused.Set();
                }
            });
            playTask.Start();
        }

        /// <summary>
        /// Occurs when a new image has been read from the loaded AVI file, with arguments providing the read image.
        /// </summary>
        public event EventHandler<NewImageArgs> NewImage;

        /// <summary>
        /// Returns whether the specified frame index is valid (falls within the loaded image range).
        /// </summary>
        /// <param name="frameIndex">The frame index to check.</param>
        /// <returns>True if the index is within range, otherwise false.</returns>
        private bool FrameIndexInRange(int frameIndex)
        {
            // Always false when no frames are loaded.
            return (frameIndex >= 0 && frameIndex < frames.Count);
        }

        private void DecrementCurrentFrameIndex()
        {
            // Wraps backwards to the last frame only once that frame is decoded; otherwise the
            // index stays at 0. This direction never raises FrameSequenceRestarted.
            if (currentFrameIndex == 0)
            {
                int lastIndex = frames.Count - 1;

                if (FrameIndexInRange(lastIndex) && frames[lastIndex].Loaded.WaitOne(0))
                    currentFrameIndex = lastIndex;
            }
            else
                currentFrameIndex--;

        }

        private void IncrementCurrentFrameIndex()
        {
            currentFrameIndex++;
            // Wraps to 0 past the end and raises FrameSequenceRestarted. With no frames, the index
            // stays at 0.
            if (currentFrameIndex >= frames.Count)
            {
                currentFrameIndex = 0;

                if (FrameSequenceRestarted != null)
                    FrameSequenceRestarted(this, EventArgs.Empty);
            }

        }

        /// <summary>
        /// Waits in 100 ms slices for the current frame. Returns null at once for an out-of-range
        /// index, and returns null when loading has finished without this frame or on disposing.
        /// </summary>
        private Bitmap WaitForImage()
        {
            if (FrameIndexInRange(currentFrameIndex))
            {
                while (!disposing)
                {
                    Frame frame = frames[currentFrameIndex];

                    if (frame.Loaded.WaitOne(100))
                        return frame.Image;
                    else if (doneLoading.WaitOne(0))
                        break;
                }
            }

            return null;
        }

        /// <summary>
        /// Displays current frame, once it has been read from file, by raising NewImage.
        /// </summary>
        private void DisplayFrame()
        {
            // May block the calling thread, often the UI thread, until the frame is decoded.
            Bitmap bitmap = WaitForImage();

            if (bitmap != null && NewImage != null)
                NewImage(this, new NewImageArgs(bitmap));
        }

        private void ChangeState(PlaybackState state)
        {
            // Track if value is actually being changed
            bool changedState = (state != currentState);

            // The state is stored even while disposing; only the event is suppressed. StateChanged
            // fires only on an actual change.
            currentState = state;

            if (!disposing)
            {
                if (changedState && StateChanged != null)
                    StateChanged(this, new EventArgs());
            }
        }

        #region [ IPlayback Implementation ]

        /// <summary>
        /// Gets the current playback state.
        /// </summary>
        public PlaybackState CurrentState
        {
            get
            {
                return currentState;
            }
        }

        /// <summary>
        /// Gets the source of the currently loaded frame sequence, or "--" if no frame sequence is loaded.
        /// </summary>
        public string SequenceSource
        {
            get
            {
                // In EMPTY and REVIEW this reports "--", even though the name of the last AVI is
                // still held.
                switch (currentState)
                {
                    case PlaybackState.PAUSED:
                    case PlaybackState.PLAYING:
                        return sequenceSource;
                    default:
                        return "--";
                }
            }
        }

        /// <summary>
        /// Gets the number of captured frames.
        /// </summary>
        public int FrameCount
        {
            get
            {
                return frames.Count;
            }
        }

        /// <summary>
        /// Gets the current frame index.
        /// </summary>
        public int CurrentFrame
        {
            get
            {
                return currentFrameIndex;
            }
        }

        /// <summary>
        /// Plays the frame sequence.
        /// </summary>
        public void Play()
        {
            // Playing is only possible from PAUSED; EMPTY and REVIEW are ignored.
            if (!disposing && currentState == PlaybackState.PAUSED)
            {
                ChangeState(PlaybackState.PLAYING);
                play.Set();
            }
        }

        /// <summary>
        /// Pauses the frame sequence.
        /// </summary>
        public void Pause()
        {
            if (!disposing && currentState == PlaybackState.PLAYING)
            {
                // Blocks until the play loop confirms it has stopped, at most about one frame
                // interval, a decoding wait and a 100 ms poll. A display already queued with
                // BeginInvoke may still run afterwards.
                play.Reset();

                while (!disposing)
                {
                    if (paused.WaitOne(100))
                    {
                        ChangeState(PlaybackState.PAUSED);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets Boolean flag that determines if frames should be played as high speed imagery, with fast playback and smooth display.
        /// </summary>
        public bool Slowmotion
        {
            get
            {
                return slowmotion;
            }
            set
            {
                slowmotion = value;
            }
        }

        /// <summary>
        /// Steps to specified frame index.
        /// </summary>
        /// <param name="frameIndex">The frame index to step to.</param>
        public void StepTo(int frameIndex)
        {
            // Stepping only while paused keeps the caller and the play loop from both moving
            // currentFrameIndex.
            if (!disposing && currentState == PlaybackState.PAUSED && FrameIndexInRange(frameIndex))
            {
                currentFrameIndex = frameIndex;
                DisplayFrame();
            }
        }

        /// <summary>
        /// Steps frame index forward one index.
        /// </summary>
        public void StepForward()
        {
            if (!disposing && currentState == PlaybackState.PAUSED)
            {
                IncrementCurrentFrameIndex();
                DisplayFrame();
            }
        }

        /// <summary>
        /// Steps frame index backward one index.
        /// </summary>
        public void StepBackward()
        {
            if (!disposing && currentState == PlaybackState.PAUSED)
            {
                DecrementCurrentFrameIndex();
                DisplayFrame();
            }
        }

        /// <summary>
        /// Unloads any currently playing frame sequence.
        /// </summary>
        private void UnloadFrames()
        {
            // Set state to empty to disable display
            frames = new List<Frame>();
            currentFrameIndex = 0;
            // Raises StateChanged with EMPTY, which hides the sequence source.
            ChangeState(PlaybackState.EMPTY);
        }

        public void Eject()
        {
            // Loading is stopped first, so the decoder no longer writes into the frame list that
            // is about to be replaced.
            AbortAviLoading();

            if (disposing)
                return;

            // Pause playback if running
            if (currentState == PlaybackState.PLAYING)
            {
                play.Reset();

                while (!disposing)
                {
                    if (paused.WaitOne(100))
                        break;
                }

                // Set directly rather than through ChangeState, so listeners see only the final
                // EMPTY. REVIEW is left unchanged.
                currentState = PlaybackState.PAUSED;
            }

            // Unload only if currently loaded
            if (currentState == PlaybackState.PAUSED)
                UnloadFrames();
        }

        /// <summary>
        /// Saves the current frame sequence as an AVI file.
        /// </summary>
        /// <param name="path">Output path of saved AVI file.</param>
        public void SaveSequenceAsAvi(string path)
        {
            MessageBox.Show("Save sequence not supported in demo mode.");
        }

        /// <summary>
        /// Loads specified AVI file path as current frame sequence.
        /// </summary>
        /// <param name="path">File path from which to load AVI.</param>
        public void LoadAvi(string path)
        {
            if (!disposing && currentState != PlaybackState.PLAYING)
            {
                // Stored before Eject but reported only once the state becomes PAUSED.
                sequenceSource = new FileInfo(path).Name;
                
                // Close any playing frame sequence
                Eject();

                try
                {
                    log.Info("Loading avi: " + path);

                    // Get frame count from the file header
                    int frameCount = GetFrameCount(path);

                    // Pre-allocate frame list
                    frames = new List<Frame>(frameCount);

                    // Every frame gets an unsignalled placeholder up front, so readers can wait on
                    // any index before the decoder reaches it.
                    for (int i = 0; i < frameCount; i++)
                        frames.Add(new Frame());

                    videoSource = new FileVideoSource(path);
                    // Handlers are attached before Start so no frame or finish event is missed.
                    videoSource.NewFrame += new NewFrameEventHandler(videoSource_NewFrame);
                    videoSource.PlayingFinished += new PlayingFinishedEventHandler(videoSource_PlayingFinished);
                    videoSource.VideoSourceError += new VideoSourceErrorEventHandler(videoSource_Error);

                    nextLoadedFrameIndex = 0;
                    // Reset before Start, so AbortAviLoading and Dispose wait for PlayingFinished
                    // of this load.
                    doneLoading.Reset();

                    videoSource.Start();

                    ChangeState(PlaybackState.PAUSED);
                    // Blocks until frame 0 is decoded, or loading ends without it.
                    DisplayFrame();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error loading avi: " + path + ". Error message: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Starts light up and loads frame sequence that will be captured from live the camera.
        /// </summary>
        /// <param name="sequenceLoader">Loader of the frame sequence to load.</param>
        public void LoadSequence(Func<IImageSequence> sequenceLoader)
        {
            MessageBox.Show("Load live sequence not supported in demo mode.");
        }

        /// <summary>
        /// Shows specified BMP file as a static image.
        /// </summary>
        /// <param name="path">Path of BMP file to show.</param>
        public void LoadBmpSnapshot(string path)
        {
            if (!disposing && currentState != PlaybackState.PLAYING)
            {
                // Unload if currently loaded
                if (currentState == PlaybackState.PAUSED)
                    Eject();

                try
                {
                    // The file bitmap is disposed once converted, releasing the file. ConvertImage
                    // returns a separate bitmap.
                    using (Bitmap fileImage = new Bitmap(path))
                        loadedImage = ConvertImage(fileImage);

                    // Null means an unsupported pixel format.
                    if (loadedImage != null)
                    {
                        ChangeState(PlaybackState.REVIEW);

                        // Display image
                        if (NewImage != null)
                            NewImage(this, new NewImageArgs(loadedImage));
                    }
                    else
                        ChangeState(PlaybackState.EMPTY);                   
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error loading bitmap: " + path + ". Error message: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Saves current loaded image as BMP file.
        /// </summary>
        /// <param name="path">Output path for saved BMP file.</param>
        public void SaveBmpSnapshot(string path)
        {
            MessageBox.Show("Save bmp not supported in demo mode.");
        }

        #endregion

        #region [ AVI File Loading ]

        public void AbortAviLoading()
        {
            // Makes NewFrame drop further frames and keeps PlayingFinished from logging a short
            // load.
            abortLoading = true;

            if (videoSource?.IsRunning == true)
                videoSource.SignalToStop();

            // Wait until loading has stopped
            while (!disposing)
            {
                // DoneLoading starts set, so this returns at once when nothing is loading.
                if (doneLoading.WaitOne(100))
                    break;
            }

            abortLoading = false;
        }

        #endregion

        #region [ IDisposable Implementation ]

        public void Dispose()
        {
            // Eject runs before disposing is set, so its waits and the load abort still take
            // effect.
            Eject();
            disposing = true;
            // Waits without timeout for the AForge source to report it has finished.
            doneLoading.WaitOne();
            // Joins the play loop, which exits within one poll or frame interval.
            playTask.Wait();
        }

        #endregion

        #region [ Attempt to Workaround AForge ]

        /// <summary>
        /// Gets the number of frames in the headers of an AVI file.
        /// </summary>
        /// <param name="path">Path of the AVI file.</param>
        /// <returns>Number of frames in the AVI file.</returns>
        private int GetFrameCount(string path)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                using (BinaryReader headerReader = new BinaryReader(stream))
                {
                    // Skip to the total frame count in the main AVI header
                    headerReader.ReadBytes(48);
                    byte[] frameCountBytes = headerReader.ReadBytes(4);

                    if (frameCountBytes.Length < 4)
                        throw new InvalidDataException("AVI header is incomplete.");

                    // Little endian: bytes 2C 01 00 00 give 300. A set top bit of the fourth byte
                    // yields a negative count, which is rejected below.
                    int frameCount = ((frameCountBytes[3] << 24) | (frameCountBytes[2] << 16) | (frameCountBytes[1] << 8) | frameCountBytes[0]);

                    // Every frame is stored in its own chunk with an 8 byte chunk header
                    if (frameCount < 0 || frameCount > stream.Length / 8)
                        throw new InvalidDataException("AVI header frame count " + frameCount + " does not match the file size.");

                    return frameCount;
                }
            }
        }

        #endregion

        #region [ AForge Event Handlers ]

        private void videoSource_Error(object sender, VideoSourceErrorEventArgs eventArgs)
        {
            // Only logged. Loading still ends through PlayingFinished.
            log.Error("Video source error reported: " + eventArgs.Description);
        }

        /// <summary>
        /// Runs on the AForge thread. Frames from nextLoadedFrameIndex on stay unsignalled, and
        /// WaitForImage returns null for them once doneLoading is set.
        /// </summary>
        public void videoSource_PlayingFinished(object sender, ReasonToFinishPlaying reason)
        {
            if (nextLoadedFrameIndex != frames.Count && !disposing && !abortLoading)
                log.Error("Only loaded " + nextLoadedFrameIndex + " frames from avi, expected " + frames.Count + ".");

            // Clear the finished source before signalling, so a load started after the signal keeps its own source
            videoSource = null;
            doneLoading.Set();

            if (reason != ReasonToFinishPlaying.VideoSourceError)
                log.Info("Loading avi completed.");
            else
                log.Error("Loading avi aborted due video source to error.");
        }

        /// <summary>
        /// Returns a new 8-bit gray bitmap at frameSize, or null for pixel formats other than 24 or
        /// 32 bpp. GrayscaleImage is shared, so two conversions must not overlap.
        /// </summary>
        unsafe Bitmap ConvertImage(Bitmap image)
        {
            // Scale image to standard size, into a bitmap of its own that is disposed once converted
            Bitmap scaledImage = null;
            // Bitmap(Image, Size) produces 32bpp ARGB, so only images already at frame size can
            // take the indexed shortcut below.
            if (image.Width != frameSize.Width || image.Height != frameSize.Height)
                image = scaledImage = new Bitmap(image, frameSize);

            // Avoid conversion for already gray single-channel images
            if (image.PixelFormat == PixelFormat.Format8bppIndexed)
                return (Bitmap)image.Clone();

            // Images are scaled to frameSize first, so the buffer and palette are built once and
            // then reused.
            if (grayscaleImage == null || grayscaleImage.Width != image.Width || grayscaleImage.Height != image.Height)
            {
                // Create new 8-bit indexed image
                grayscaleImage = new Bitmap(image.Width, image.Height, PixelFormat.Format8bppIndexed);

                // Get the color palette
                ColorPalette palette = grayscaleImage.Palette;

                // Define gray scale palette
                for (int i = 0; i < 256; i++)
                    palette.Entries[i] = Color.FromArgb(255, i, i, i);

                // Apply the color palette
                grayscaleImage.Palette = palette;
            }        

            // ARGB bitmap becomes wasted memory space, lets see if we can handle
            // all the conversion without allocating any more memory -- So, we just
            // lock the bitmap data to handle the conversion process from the original
            // image to grayscale image (row by row copy) all in memory...

            // Lock the whole image
            Rectangle rect = new Rectangle(0, 0, grayscaleImage.Width, grayscaleImage.Height);
            // Both locks use the same rectangle, which is valid because the image and buffer sizes
            // are equal here.
            BitmapData grayscaleData = grayscaleImage.LockBits(rect, ImageLockMode.WriteOnly, grayscaleImage.PixelFormat);
            BitmapData originalData = image.LockBits(rect, ImageLockMode.ReadOnly, image.PixelFormat);

            int pixelOffset = 0;

            switch (originalData.PixelFormat)
            {
                // Base data is RGB, kept in memory as blue, green, red: three bytes each pixel
                case PixelFormat.Format24bppRgb:
                    pixelOffset = 3;
                    break;

                // Base data is ARGB, kept in memory as blue, green, red, alpha: the colour is the first three of four bytes
                case PixelFormat.Format32bppArgb:
                    pixelOffset = 4;
                    break;

                default:
                    log.Fatal("Pixel format not supported: " + originalData.PixelFormat);
                    // Both locks are released before the early return. Stopping the source ends
                    // loading of the rest of the file.
                    image.UnlockBits(originalData);
                    grayscaleImage.UnlockBits(grayscaleData);
                    scaledImage?.Dispose();

                    if (videoSource != null && videoSource.IsRunning)
                        videoSource.Stop();

                    return null;
            }       

            // Get grayscale and original pixel data pointers
            byte* grayscalePtr = (byte*)grayscaleData.Scan0.ToPointer();
            byte* basePtr = (byte*)originalData.Scan0.ToPointer();

            for (int y = 0; y < image.Height; y++)
            {
                for (int x = 0; x < image.Width; x++)
                {
                    // Stride is used because rows are padded to 4-byte multiples. 659 pixels at 3
                    // bytes take 1977 bytes, padded to a stride of 1980.
                    int position = y * originalData.Stride + x * pixelOffset;
                    byte* offsetPointer = basePtr + position;

                    byte blue = *offsetPointer;
                    byte green = *(offsetPointer + 1);
                    byte red = *(offsetPointer + 2);

                    // Convert pixel to grayscale
                    byte gray = (byte)(0.3 * red + 0.59 * green + 0.11 * blue);
                    (*(grayscalePtr + y * grayscaleData.Stride + x)) = gray;
                }
            }

            // Unlock bitmap data
            image.UnlockBits(originalData);
            grayscaleImage.UnlockBits(grayscaleData);
            scaledImage?.Dispose();

            // Grayscale image replaces input color image
            return (Bitmap)grayscaleImage.Clone();
        }

        private void videoSource_NewFrame(object sender, NewFrameEventArgs eventArgs)
        {
            // Runs on the AForge decoding thread.
            if (disposing || abortLoading)
                return;

            // Frames decoded beyond the header's count are dropped.
            if (nextLoadedFrameIndex < 0 || nextLoadedFrameIndex >= frames.Count)
                return;

            // The image is stored before Loaded is set, so waiters never see a signalled frame
            // without its image.
            Frame frame = frames[nextLoadedFrameIndex];

            // Frame properties
            frame.Image = ConvertImage(eventArgs.Frame);

            // Signal frame is loaded
            frame.Loaded.Set();

            nextLoadedFrameIndex++;
        }

        #endregion

        /// <summary>
        /// A single frame of the loaded AVI, with a handle signalled once its image has been read.
        /// </summary>
        private class Frame
        {
            public Bitmap Image;

            /// <summary>
            /// Manual reset and never reset again, so every later wait on a loaded frame returns at
            /// once.
            /// </summary>
            public EventWaitHandle Loaded = new EventWaitHandle(false, EventResetMode.ManualReset);
        }
    }
}
