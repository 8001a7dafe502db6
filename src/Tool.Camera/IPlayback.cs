using System;

namespace Tool.Camera
{
    /// <summary>
    /// Controls playback on offline files and captured frame sequences.
    /// </summary>
    public interface IPlayback : IDisposable
    {
        /// <summary>
        /// Occurs when the player's state changes -- specifically, when the playback state or sequence source changes.
        /// </summary>
        event EventHandler StateChanged;

        /// <summary>
        /// Occurs when the frame sequence restarts (such as when the current frame index resets to 0 after reaching the end).
        /// </summary>
        event EventHandler FrameSequenceRestarted;

        /// <summary>
        /// Gets the current playback state.
        /// </summary>
        PlaybackState CurrentState { get; }

        /// <summary>
        /// Gets the source of the currently loaded frame sequence, or "--" if no frame sequence is loaded.
        /// </summary>
        string SequenceSource { get; }

        /// <summary>
        /// Gets the number of captured frames.
        /// </summary>
        int FrameCount { get; }

        /// <summary>
        /// Gets the current frame index.
        /// </summary>
        int CurrentFrame { get; }

        /// <summary>
        /// Plays the frame sequence.
        /// </summary>
        void Play();

        /// <summary>
        /// Pauses the frame sequence.
        /// </summary>
        void Pause();

        /// <summary>
        /// Gets or sets Boolean flag that determines if frames should be played in slow motion.
        /// </summary>
        bool Slowmotion { get; set; }

        /// <summary>
        /// Steps to specified frame index.
        /// </summary>
        /// <param name="frameIndex">The frame index to step to.</param>
        void StepTo(int frameIndex);

        /// <summary>
        /// Steps frame index forward one index.
        /// </summary>
        void StepForward();

        /// <summary>
        /// Steps frame index backward one index.
        /// </summary>
        void StepBackward();

        /// <summary>
        /// Unloads any currently loaded frame sequence.
        /// </summary>
        void Eject();

        /// <summary>
        /// Saves the current frame sequence as an AVI file.
        /// </summary>
        /// <param name="path">Output path of saved AVI file.</param>
        void SaveSequenceAsAvi(string path);

        /// <summary>
        /// Loads specified AVI file path as current frame sequence.
        /// </summary>
        /// <param name="path">File path from which to load AVI.</param>
        void LoadAvi(string path);

        /// <summary>
        /// Loads frame sequence that will be captured from the live camera.
        /// </summary>
        /// <param name="sequenceLoader">Loader of the frame sequence to load.</param>
        void LoadSequence(Func<IImageSequence> sequenceLoader);

        /// <summary>
        /// Shows specified BMP file as a static image.
        /// </summary>
        /// <param name="path">Path of BMP file to show.</param>
        void LoadBmpSnapshot(string path);

        /// <summary>
        /// Saves current loaded image as BMP file.
        /// </summary>
        /// <param name="path">Output path for saved BMP file.</param>
        void SaveBmpSnapshot(string path);
    }
}
