/*
 * Command-line viewer that opens a window with one docked panel, builds DemoLib on that panel and
 * shows each image DemoLib raises as the panel's background. The file given is loaded only once
 * the form has been shown. A .bmp is loaded as a snapshot; any other file is loaded as AVI and
 * played. Closing the form disposes the library.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Demo;

namespace DemoViewer
{
    /// <summary>
    /// Does the part of a tool's screen for DemoLib: shows one BMP snapshot, or plays one AVI file in a loop.
    /// </summary>
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // The viewer needs exactly one argument. Any other count prints the usage and exits
            // with code 2, while a normal run returns 0 after the form closes.
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage: DemoViewer.exe FILE (a .bmp is shown, any other file is played as AVI)");
                return 2;
            }

            string path = args[0];
            Form form = new Form();
            form.Text = "DemoViewer - " + Path.GetFileName(path);
            form.ClientSize = new Size(659, 494);

            Panel panel = new Panel();
            panel.Dock = DockStyle.Fill;
            form.Controls.Add(panel);

            DemoLib lib = new DemoLib(panel);
            lib.NewImage += (sender, e) => panel.BackgroundImage = e.Image;

            form.Shown += (sender, e) =>
            {
                // The extension is compared ignoring case, so FILE.BMP also takes the snapshot
                // path.
                if (Path.GetExtension(path).Equals(".bmp", StringComparison.OrdinalIgnoreCase))
                    lib.Playback.LoadBmpSnapshot(path);
                else
                {
                    lib.Playback.LoadAvi(path);
                    lib.Playback.Play();
                }
            };
            form.FormClosed += (sender, e) => lib.Dispose();

            Application.Run(form);
            return 0;
        }
    }
}
