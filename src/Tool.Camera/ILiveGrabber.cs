namespace Tool.Camera
{
    /// <summary>
    /// Controls the live image stream of a camera.
    /// </summary>
    public interface ILiveGrabber
    {
    }
}
