using System;

namespace Tool.Camera
{
    /// <summary>
    /// A source of images, raised one at a time as they become available.
    /// </summary>
    public interface IImageProducer
    {
        /// <summary>
        /// Occurs when a new image is available, with arguments providing the image.
        /// </summary>
        event EventHandler<NewImageArgs> NewImage;
    }
}
