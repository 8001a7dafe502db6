using System;
using System.Drawing;

namespace Tool.Camera
{
    /// <summary>
    /// Arguments of the NewImage event, providing the new image.
    /// </summary>
    public class NewImageArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of NewImageArgs.
        /// </summary>
        /// <param name="image">The new image.</param>
        public NewImageArgs(Bitmap image)
        {
            // The bitmap is stored as given, so every handler shares it with the code that raised
            // the event.
            Image = image;
        }

        /// <summary>
        /// Gets the new image.
        /// </summary>
        public Bitmap Image { get; private set; }
    }
}
