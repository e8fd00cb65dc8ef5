using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Service.Mapping.Lib.Example
{
    /// <summary>
    /// Puts a BingMapControl on a form and loads the map page at the URL in the first argument
    /// (default: the stand-in page MapHost.html beside the program) with the application id in the
    /// second (default: "example"). Once the map is ready it creates a label, fits the view to it
    /// and prints the saved map.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            string url = args.Length > 0
                ? args[0]
                : new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MapHost.html")).AbsoluteUri;
            string applicationId = args.Length > 1 ? args[1] : "example";

            var form = new Form { Text = "Service.Mapping.Lib example", ClientSize = new Size(512, 564) };
            var map = new BingMapControl { Dock = DockStyle.Fill };
            form.Controls.Add(map);
            map.OnLoadingError += (sender, e) => Console.WriteLine("Loading error: " + e.ErrorMessage);
            map.OnReady += (sender, e) =>
            {
                if (e.ErrorMessage != null)
                {
                    Console.WriteLine(e.ErrorMessage);
                    return;
                }
                map.CreateLabel(AddressType.Subject, 0, "example", -121.5, 46.5, "Subject", "1 Main Street",
                                "Springfield", "$250,000", "123-456-789", null);
                map.ViewBestFit();
                Console.WriteLine(map.SaveMap());
            };
            form.Load += (sender, e) => map.Initialize(url, applicationId, null, null);
            Application.Run(form);
        }
    }
}
