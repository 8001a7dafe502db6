/*
 * xUnit tests that drive DemoLib through its Playback object on a real Panel. Every image raised
 * by NewImage is collected into a list, and raises of FrameSequenceRestarted are counted. Each
 * test gets a fresh instance: the constructor creates a temporary directory, creates the panel's
 * handle and builds the library. Dispose tears these down again. Test files come from TestFiles,
 * and waits pump this thread's messages through TestFiles.PumpUntil instead of blocking.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Tool.Camera;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Demo.Tests
{
    /// <summary>
    /// Tests DemoLib as a tool's screen uses it: created on a panel, with its images taken from NewImage.
    /// </summary>
    public class DemoLibTests : IDisposable
    {
        /// <summary>
        /// These are the gray levels of the three frames of the test AVI. Image checks accept each
        /// level or one below it.
        /// </summary>
        private static readonly byte[] levels = { 40, 120, 200 };

        /// <summary>
        /// Each test instance gets a random directory under the temp path, which Dispose deletes
        /// recursively.
        /// </summary>
        private readonly string directory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly Panel panel = new Panel();
        private readonly DemoLib lib;
        private readonly List<Bitmap> images = new List<Bitmap>();
        /// <summary>
        /// Written through Interlocked.Increment and read by the wait conditions and asserts.
        /// </summary>
        private int restarts;

        public DemoLibTests()
        {
            Directory.CreateDirectory(directory);
            // Reading Handle gives the panel a window handle before DemoLib is built on it.
            IntPtr handle = panel.Handle;
            lib = new DemoLib(panel);
            // Every raised image is kept, so tests can count images and sample the last one shown.
            lib.NewImage += (sender, args) => images.Add(args.Image);
            lib.Playback.FrameSequenceRestarted += (sender, args) => Interlocked.Increment(ref restarts);
        }

        public void Dispose()
        {
            // The library is disposed before the panel it was built on, and the temp files are
            // removed last.
            lib.Dispose();
            panel.Dispose();
            Directory.Delete(directory, true);
        }

        private string ThreeFrameAvi()
        {
            return TestFiles.WriteAvi(Path.Combine(directory, "three.avi"), levels);
        }

        private byte LastLevel()
        {
            // Samples the most recent image at (300, 200), which lies inside the 659x494 size the
            // tests expect. It throws if no image has been raised yet.
            return TestFiles.GrayAt(images[images.Count - 1], 300, 200);
        }

        [Fact]
        public void LoadedAviPlaysLoopingAndPauses()
        {
            // Loading alone leaves playback PAUSED with exactly one image raised: frame 0, already
            // 659x494 and 8-bit indexed.
            lib.Playback.LoadAvi(ThreeFrameAvi());

            Assert.Equal(PlaybackState.PAUSED, lib.Playback.CurrentState);
            Assert.Equal(3, lib.Playback.FrameCount);
            Assert.Equal("three.avi", lib.Playback.SequenceSource);
            Bitmap first = Assert.Single(images);
            Assert.Equal(new Size(659, 494), first.Size);
            Assert.Equal(PixelFormat.Format8bppIndexed, first.PixelFormat);
            Assert.InRange(LastLevel(), levels[0] - 1, levels[0]);

            lib.Playback.Play();
            Assert.Equal(PlaybackState.PLAYING, lib.Playback.CurrentState);
            // Waits up to 5 s until the sequence has wrapped at least once and more than three
            // images have arrived. The next line then checks that the third frame's level was
            // among them.
            Assert.True(TestFiles.PumpUntil(() => restarts > 0 && images.Count > 3, 5000));
            Assert.Contains(images, image => TestFiles.GrayAt(image, 300, 200) >= levels[2] - 1);

            lib.Playback.Pause();
            Assert.Equal(PlaybackState.PAUSED, lib.Playback.CurrentState);
        }

        [Fact]
        public void SlowmotionShowsFewerFramesThanNormalPlay()
        {
            lib.Playback.LoadAvi(ThreeFrameAvi());

            // Counts the images shown over 500 ms at normal speed, then over 500 ms with
            // Slowmotion on. Slow play must show at least one and at most half as many; for
            // example, 20 normal images allow 1 to 10.
            int normal = CountImagesPlayed(500);
            lib.Playback.Slowmotion = true;
            int slow = CountImagesPlayed(500);

            Assert.InRange(slow, 1, normal / 2);
        }

        private int CountImagesPlayed(int milliseconds)
        {
            lib.Playback.Play();
            // The count is taken after Play returns, so an image raised inside Play itself is not
            // counted.
            int before = images.Count;
            TestFiles.PumpUntil(() => false, milliseconds);
            int shown = images.Count - before;
            lib.Playback.Pause();
            return shown;
        }

        [Fact]
        public void StepsThroughPausedAviForwardBackwardAndToFrame()
        {
            lib.Playback.LoadAvi(ThreeFrameAvi());

            lib.Playback.StepForward();
            Assert.Equal(1, lib.Playback.CurrentFrame);
            Assert.InRange(LastLevel(), levels[1] - 1, levels[1]);

            // Starting from frame 1, two more steps go to 2 and then wrap to 0, which raises
            // FrameSequenceRestarted exactly once.
            lib.Playback.StepForward();
            lib.Playback.StepForward();
            Assert.Equal(0, lib.Playback.CurrentFrame);
            Assert.Equal(1, restarts);

            // Stepping backward from frame 0 wraps to the last frame, 2.
            lib.Playback.StepBackward();
            Assert.Equal(2, lib.Playback.CurrentFrame);
            Assert.InRange(LastLevel(), levels[2] - 1, levels[2]);

            lib.Playback.StepTo(1);
            Assert.Equal(1, lib.Playback.CurrentFrame);
            Assert.InRange(LastLevel(), levels[1] - 1, levels[1]);

            // StepTo beyond the last index (3, with frames 0 to 2) leaves the frame at 1 and
            // raises no image.
            int shown = images.Count;
            lib.Playback.StepTo(3);
            Assert.Equal(1, lib.Playback.CurrentFrame);
            Assert.Equal(shown, images.Count);
        }

        [Fact]
        public void EjectWhilePlayingUnloads()
        {
            lib.Playback.LoadAvi(ThreeFrameAvi());
            lib.Playback.Play();
            int changes = 0;
            // The handler is attached after Play, so only the change made by Eject is counted;
            // exactly one is expected.
            lib.Playback.StateChanged += (sender, args) => changes++;

            lib.Playback.Eject();

            Assert.Equal(PlaybackState.EMPTY, lib.Playback.CurrentState);
            Assert.Equal(0, lib.Playback.FrameCount);
            Assert.Equal("--", lib.Playback.SequenceSource);
            Assert.Equal(1, changes);
        }

        [Fact]
        public void EjectAbortsLoadStillRunning()
        {
            // Each frame is scaled and converted as it loads: 400 take seconds, far longer than an abort
            lib.Playback.LoadAvi(TestFiles.WriteAvi(Path.Combine(directory, "long.avi"), new byte[400]));
            // Ejecting while the 400-frame load is still running must return within 2 s. A
            // following load and StepTo must still show the right frame.
            Stopwatch eject = Stopwatch.StartNew();
            lib.Playback.Eject();
            eject.Stop();

            Assert.Equal(PlaybackState.EMPTY, lib.Playback.CurrentState);
            Assert.InRange(eject.ElapsedMilliseconds, 0, 2000);

            lib.Playback.LoadAvi(ThreeFrameAvi());
            lib.Playback.StepTo(2);
            Assert.InRange(LastLevel(), levels[2] - 1, levels[2]);
        }

        [Theory]
        [InlineData(100, 80)]
        [InlineData(659, 494)]
        public void ShowsBmpSnapshotInGray(int width, int height)
        {
            // Both a small source and one already at display size come out 659x494 and 8-bit. At
            // the stripe centres x = 100, 330 and 560, the gray stripe stays at about 128, the red
            // one becomes 75 or 76 and the black one 0.
            lib.Playback.LoadBmpSnapshot(TestFiles.WriteStripedBmp(Path.Combine(directory, "snapshot.bmp"), width, height, PixelFormat.Format24bppRgb));

            Assert.Equal(PlaybackState.REVIEW, lib.Playback.CurrentState);
            Bitmap image = Assert.Single(images);
            Assert.Equal(new Size(659, 494), image.Size);
            Assert.Equal(PixelFormat.Format8bppIndexed, image.PixelFormat);
            Assert.InRange(TestFiles.GrayAt(image, 100, 247), 127, 128);
            Assert.InRange(TestFiles.GrayAt(image, 330, 247), 75, 76);
            Assert.Equal(0, TestFiles.GrayAt(image, 560, 247));
        }

        [Fact]
        public void UnsupportedBmpLeavesEmptyAndNextSnapshotShows()
        {
            // A 32bpp RGB BMP leaves the state EMPTY with no image raised. The following 24bpp
            // load must show no message box (empty text) and reach REVIEW.
            lib.Playback.LoadBmpSnapshot(TestFiles.WriteStripedBmp(Path.Combine(directory, "unsupported.bmp"), 659, 494, PixelFormat.Format32bppRgb));

            Assert.Equal(PlaybackState.EMPTY, lib.Playback.CurrentState);
            Assert.Empty(images);

            string snapshot = TestFiles.WriteStripedBmp(Path.Combine(directory, "snapshot.bmp"), 659, 494, PixelFormat.Format24bppRgb);
            Assert.Equal("", TestFiles.MessageShownBy(() => lib.Playback.LoadBmpSnapshot(snapshot)));
            Assert.Equal(PlaybackState.REVIEW, lib.Playback.CurrentState);
            Assert.Single(images);
        }

        [Fact]
        public void AnswersCameraOnlyCallsAsDemoMode()
        {
            // Camera-only calls are accepted without effect: the alarm set to true still reads
            // false, there is no live grabber and no missed frames. Saving a snapshot shows a
            // message containing "not supported in demo mode".
            lib.SetExposureTimeUs(1000);
            lib.CameraAlarm = true;

            Assert.Null(lib.LiveGrabber);
            Assert.False(lib.CameraAlarm);
            Assert.Equal(0, lib.MissedFrames);

            Assert.Contains("not supported in demo mode", TestFiles.MessageShownBy(() => lib.Playback.SaveBmpSnapshot("saved.bmp")));
        }

        [Fact]
        public void DisposeStopsPlayback()
        {
            lib.Playback.LoadAvi(ThreeFrameAvi());
            lib.Playback.Play();
            TestFiles.PumpUntil(() => images.Count > 2, 5000);

            // After Dispose, no further image may arrive during 200 ms of pumping, and the state
            // must be EMPTY.
            lib.Dispose();
            int shown = images.Count;
            TestFiles.PumpUntil(() => false, 200);

            Assert.Equal(PlaybackState.EMPTY, lib.Playback.CurrentState);
            Assert.Equal(shown, images.Count);
        }
    }
}
