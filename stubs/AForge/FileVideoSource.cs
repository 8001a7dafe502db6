// Stand-in for AForge's FileVideoSource (AForge.Video.DirectShow), which decodes through Windows
// DirectShow; these machines have none. It reads uncompressed AVI files itself: 8-bit with palette,
// 24-bit and 32-bit frames. Written from DemoPlayer's calls.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace AForge.Video.DirectShow
{
    /// <summary>
    /// Reads the video frames of an AVI file, in file order, on a background thread.
    /// </summary>
    public class FileVideoSource
    {
        /// <summary> Path of the AVI file </summary>
        private readonly string fileName;

        /// <summary> Thread reading the file, or null before Start </summary>
        private Thread thread;

        /// <summary> Set by SignalToStop; read by the reading thread between chunks </summary>
        private volatile bool stopRequested;

        /// <summary> Index of the last 'strl' list read, which is the stream number of the next 'strh' and 'strf' </summary>
        private int streamIndex;

        /// <summary> Stream number of the video stream, or -1 until its 'strh' is read </summary>
        private int videoStream;

        /// <summary> Width, height (negative for top-down rows) and bits per pixel of the video frames; bitCount is 0 until 'strf' is read </summary>
        private int width, height, bitCount;

        /// <summary> Palette of 8-bit frames, as blue, green, red and a reserved byte an entry </summary>
        private byte[] palette;

        /// <summary>
        /// Occurs when a video frame has been read, with the frame as a 24bpp RGB bitmap.
        /// </summary>
        public event NewFrameEventHandler NewFrame;

        /// <summary>
        /// Occurs when reading has ended, with the reason.
        /// </summary>
        public event PlayingFinishedEventHandler PlayingFinished;

        /// <summary>
        /// Occurs when the file cannot be read, before PlayingFinished.
        /// </summary>
        public event VideoSourceErrorEventHandler VideoSourceError;

        /// <summary>
        /// Initializes a new instance of FileVideoSource.
        /// </summary>
        /// <param name="fileName">Path of the AVI file to read.</param>
        public FileVideoSource(string fileName)
        {
            this.fileName = fileName;
        }

        /// <summary>
        /// Gets whether the reading thread is running.
        /// </summary>
        public bool IsRunning
        {
            get
            {
                Thread reading = thread;
                return reading != null && reading.IsAlive;
            }
        }

        /// <summary>
        /// Starts reading the file on a background thread, unless it is already running.
        /// </summary>
        public void Start()
        {
            if (IsRunning)
                return;

            stopRequested = false;
            thread = new Thread(ReadFile);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Signals the reading thread to stop, without waiting for it.
        /// </summary>
        public void SignalToStop()
        {
            stopRequested = true;
        }

        /// <summary>
        /// Stops the reading thread and waits for it, unless called on that thread.
        /// </summary>
        public void Stop()
        {
            // AForge's Stop aborts the reading thread. This one only asks it to stop: the thread
            // finishes the chunk it is reading and is then joined.
            SignalToStop();

            Thread reading = thread;
            if (reading != null && reading != Thread.CurrentThread)
                reading.Join();
        }

        #region [ AVI Reading ]

        private void ReadFile()
        {
            ReasonToFinishPlaying reason;

            try
            {
                using (BinaryReader reader = new BinaryReader(File.OpenRead(fileName)))
                {
                    if (ReadFourCC(reader) != "RIFF")
                        throw new InvalidDataException("Not a RIFF file.");

                    long end = Math.Min(reader.ReadUInt32() + 8L, reader.BaseStream.Length);

                    if (ReadFourCC(reader) != "AVI ")
                        throw new InvalidDataException("Not an AVI file.");

                    streamIndex = -1;
                    videoStream = -1;
                    bitCount = 0;

                    if (!ReadChunks(reader, end))
                        reason = ReasonToFinishPlaying.StoppedByUser;
                    else if (bitCount == 0)
                        throw new InvalidDataException("No video stream format found.");
                    else
                        reason = ReasonToFinishPlaying.EndOfStreamReached;
                }
            }
            catch (Exception ex)
            {
                if (VideoSourceError != null)
                    VideoSourceError(this, new VideoSourceErrorEventArgs(ex.Message));

                reason = ReasonToFinishPlaying.VideoSourceError;
            }

            if (PlayingFinished != null)
                PlayingFinished(this, reason);
        }

        /// <summary>
        /// Reads the chunks from the current position up to the end given, entering lists.
        /// </summary>
        /// <returns>False if reading was stopped, otherwise true.</returns>
        private bool ReadChunks(BinaryReader reader, long end)
        {
            Stream stream = reader.BaseStream;

            while (stream.Position + 8 <= end)
            {
                if (stopRequested)
                    return false;

                string id = ReadFourCC(reader);
                uint size = reader.ReadUInt32();
                long next = stream.Position + size + (size & 1);

                if (id == "LIST")
                {
                    if (ReadFourCC(reader) == "strl")
                        streamIndex++;

                    if (!ReadChunks(reader, Math.Min(next, end)))
                        return false;
                }
                else if (id == "strh" && videoStream < 0 && ReadFourCC(reader) == "vids")
                    videoStream = streamIndex;
                else if (id == "strf" && streamIndex == videoStream && bitCount == 0)
                    ReadFormat(reader);
                else if (bitCount != 0 && (id == videoStream.ToString("00") + "db" || id == videoStream.ToString("00") + "dc"))
                    RaiseFrame(reader.ReadBytes((int)size));

                stream.Position = next;
            }

            return true;
        }

        /// <summary>
        /// Reads the video stream's BITMAPINFOHEADER and palette.
        /// </summary>
        private void ReadFormat(BinaryReader reader)
        {
            int headerSize = reader.ReadInt32();
            width = reader.ReadInt32();
            height = reader.ReadInt32();
            reader.ReadInt16();
            bitCount = reader.ReadInt16();
            int compression = reader.ReadInt32();
            reader.ReadBytes(12);
            int colorsUsed = reader.ReadInt32();

            if (compression != 0)
                throw new InvalidDataException("Compressed video streams are not supported.");

            if (bitCount != 8 && bitCount != 24 && bitCount != 32)
                throw new InvalidDataException(bitCount + "-bit video frames are not supported.");

            // Palette entries of 8-bit frames follow the header; any entry the file lacks stays black
            if (bitCount == 8)
            {
                palette = new byte[256 * 4];
                reader.ReadBytes(headerSize - 36);
                reader.ReadBytes(4 * (colorsUsed > 0 && colorsUsed < 256 ? colorsUsed : 256)).CopyTo(palette, 0);
            }
        }

        /// <summary>
        /// Converts a video frame chunk to a 24bpp RGB bitmap and raises it through NewFrame.
        /// </summary>
        private void RaiseFrame(byte[] data)
        {
            int rows = Math.Abs(height);
            int bytesPerPixel = bitCount / 8;
            int sourceStride = (width * bitCount + 31) / 32 * 4;

            if (data.Length < sourceStride * rows)
                throw new InvalidDataException("Video frame is incomplete.");

            using (Bitmap frame = new Bitmap(width, rows, PixelFormat.Format24bppRgb))
            {
                BitmapData frameData = frame.LockBits(new Rectangle(0, 0, width, rows), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                byte[] row = new byte[width * 3];

                // Each pixel, or its palette entry, starts with blue, green, red
                byte[] source = bitCount == 8 ? palette : data;

                for (int y = 0; y < rows; y++)
                {
                    // Rows are stored bottom-up when the height is positive
                    int rowStart = (height > 0 ? rows - 1 - y : y) * sourceStride;

                    for (int x = 0; x < width; x++)
                    {
                        int pixel = bitCount == 8 ? data[rowStart + x] * 4 : rowStart + x * bytesPerPixel;

                        row[x * 3] = source[pixel];
                        row[x * 3 + 1] = source[pixel + 1];
                        row[x * 3 + 2] = source[pixel + 2];
                    }

                    Marshal.Copy(row, 0, frameData.Scan0 + y * frameData.Stride, row.Length);
                }

                frame.UnlockBits(frameData);

                if (NewFrame != null)
                    NewFrame(this, new NewFrameEventArgs(frame));
            }
        }

        private static string ReadFourCC(BinaryReader reader)
        {
            return Encoding.ASCII.GetString(reader.ReadBytes(4));
        }

        #endregion
    }
}
