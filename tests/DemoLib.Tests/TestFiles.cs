/*
 * Helpers for the DemoLib tests that write a minimal uncompressed AVI and a striped BMP to disk.
 * They also read pixels back from 8-bit indexed images, and wait on or dismiss UI on the test
 * thread. WriteAvi nests byte arrays through Chunk, which writes each RIFF size and pads odd
 * sizes. The result follows the layout FileVideoSource.ReadChunks walks: RIFF "AVI ", a header
 * list holding one stream list, a JUNK chunk, and the "movi" list of "00db" frames.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace Demo.Tests
{
    /// <summary>
    /// Writes the files the tests load, and reads and waits for what DemoLib shows.
    /// </summary>
    static class TestFiles
    {
        /// <summary>
        /// Writes an uncompressed 8-bit gray AVI of 4x4 frames, frame i filled with gray level levels[i].
        /// </summary>
        public static string WriteAvi(string path, byte[] levels)
        {
            // The main header is all zero except the total frame count at offset 16.
            byte[] mainHeader = new byte[56];
            BitConverter.GetBytes(levels.Length).CopyTo(mainHeader, 16);

            byte[] streamHeader = new byte[56];
            // Only the stream type "vids" is set, which is what marks this stream as the video
            // stream for the reader.
            Encoding.ASCII.GetBytes("vids").CopyTo(streamHeader, 0);

            // This is a 40-byte BITMAPINFOHEADER with width 4 and height 4 (positive, so rows are
            // bottom-up) and 8 bits per pixel at offset 14. Compression and colors used stay 0, so
            // all 256 palette entries are read.
            byte[] format = new byte[40 + 256 * 4];
            BitConverter.GetBytes(40).CopyTo(format, 0);
            BitConverter.GetBytes(4).CopyTo(format, 4);
            BitConverter.GetBytes(4).CopyTo(format, 8);
            BitConverter.GetBytes((short)8).CopyTo(format, 14);
            // Palette entry i is gray (i, i, i) with a zero reserved byte, so each frame byte
            // equals its gray level.
            for (int i = 0; i < 256; i++)
                format[40 + i * 4] = format[41 + i * 4] = format[42 + i * 4] = (byte)i;

            byte[][] frames = new byte[levels.Length + 1][];
            frames[0] = Encoding.ASCII.GetBytes("movi");
            // Each frame is 16 bytes of one level, which matches the 4-byte stride times 4 rows
            // the reader requires.
            for (int i = 0; i < levels.Length; i++)
                frames[i + 1] = Chunk("00db", Enumerable.Repeat(levels[i], 16).ToArray());

            // The 3-byte JUNK chunk has an odd size, so Chunk pads it to 4 bytes, and the reader
            // must skip that pad byte through size & 1.
            File.WriteAllBytes(path, Chunk("RIFF", Encoding.ASCII.GetBytes("AVI "),
                Chunk("LIST", Encoding.ASCII.GetBytes("hdrl"), Chunk("avih", mainHeader),
                    Chunk("LIST", Encoding.ASCII.GetBytes("strl"), Chunk("strh", streamHeader), Chunk("strf", format))),
                Chunk("JUNK", new byte[3]),
                Chunk("LIST", frames)));
            return path;
        }

        /// <summary>
        /// Writes a BMP of three vertical stripes: gray (128, 128, 128), red (255, 0, 0) and black.
        /// </summary>
        public static string WriteStripedBmp(string path, int width, int height, PixelFormat format)
        {
            using (Bitmap bitmap = new Bitmap(width, height, format))
            {
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    // Each stripe is width / 3 wide. With width 659 that is 219, so gray covers x
                    // 0 to 218, red 219 to 437, and the rest stays black.
                    graphics.Clear(Color.Black);
                    graphics.FillRectangle(new SolidBrush(Color.FromArgb(128, 128, 128)), 0, 0, width / 3, height);
                    graphics.FillRectangle(new SolidBrush(Color.FromArgb(255, 0, 0)), width / 3, 0, width / 3, height);
                }

                bitmap.Save(path, ImageFormat.Bmp);
            }

            return path;
        }

        /// <summary>
        /// Gets the gray level at a point of an 8-bit grayscale image.
        /// </summary>
        public static byte GrayAt(Bitmap image, int x, int y)
        {
            // Reads the palette index at column x of row y and returns that entry's red component.
            // This only gives the gray level for 8-bit indexed images with a gray palette.
            BitmapData data = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadOnly, image.PixelFormat);
            byte index = Marshal.ReadByte(data.Scan0, y * data.Stride + x);
            image.UnlockBits(data);
            return image.Palette.Entries[index].R;
        }

        /// <summary>
        /// Pumps this thread's messages until the condition holds or the time runs out.
        /// </summary>
        public static bool PumpUntil(Func<bool> condition, int timeoutMs)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // The condition is checked again after the loop, so one that became true on the last
            // pump still returns true. A call such as PumpUntil(() => false, n) serves as a pumped
            // wait of n ms.
            while (!condition() && watch.ElapsedMilliseconds < timeoutMs)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(5);
            }

            return condition();
        }

        /// <summary>
        /// Runs a call that shows a message box, closes the box and gives back the text it held.
        /// </summary>
        public static string MessageShownBy(Action call)
        {
            string shown = "";
            // This is a Windows Forms timer, so its Tick runs on this thread while the message box
            // opened by call() pumps messages.
            Timer timer = new Timer();
            timer.Interval = 100;
            timer.Tick += (sender, args) =>
            {
                // On the first tick that finds an open form, the private string fields of that
                // form are concatenated as the shown text, then the timer stops and the form
                // closes. With no open form the timer keeps ticking.
                foreach (Form form in Application.OpenForms)
                {
                    foreach (FieldInfo field in form.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
                        if (field.FieldType == typeof(string))
                            shown += field.GetValue(form);

                    timer.Stop();
                    form.Close();
                    return;
                }
            };
            timer.Start();
            call();
            timer.Dispose();
            // Stays empty when no form was open during the call.
            return shown;
        }

        private static byte[] Chunk(string id, params byte[][] parts)
        {
            // Writes the id, a zero size placeholder and the parts, then patches the size at
            // offset 4. The size excludes the 8-byte header and the pad byte; for example, 3 data
            // bytes give size 3 and 12 bytes in all.
            MemoryStream chunk = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(chunk);
            writer.Write(Encoding.ASCII.GetBytes(id));
            writer.Write(0);
            foreach (byte[] part in parts)
                writer.Write(part);
            int size = (int)chunk.Length - 8;
            if (size % 2 == 1)
                writer.Write((byte)0);
            writer.Seek(4, SeekOrigin.Begin);
            writer.Write(size);
            return chunk.ToArray();
        }
    }
}
