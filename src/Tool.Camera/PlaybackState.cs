namespace Tool.Camera
{
    /// <summary>
    /// The state of playback.
    /// </summary>
    public enum PlaybackState
    {
        /// <summary> Nothing is loaded. </summary>
        EMPTY,

        /// <summary> A frame sequence is loaded and paused. </summary>
        PAUSED,

        /// <summary> A frame sequence is loaded and playing. </summary>
        PLAYING,

        /// <summary> A static image is shown. </summary>
        REVIEW
    }
}
