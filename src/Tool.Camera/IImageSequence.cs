namespace Tool.Camera
{
    /// <summary>
    /// A frame sequence captured from the live camera.
    /// </summary>
    public interface IImageSequence
    {
    }
}
