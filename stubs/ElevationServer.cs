// Stand-in for the REST elevation web service, for tests only. It answers
// GET {prefix}Elevation/List?points=lat1,long1,lat2,long2,...&key=KEY on HttpListener, in the
// service's XML form, with heights interpolated from the small grid of sample heights below.
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace Service.Mapping.Lib.Stubs
{
    public sealed class ElevationServer : IDisposable
    {
        private static readonly XNamespace Rest = "http://schemas.microsoft.com/search/local/ws/rest/v1";

        // Sample heights in metres, one degree apart: row r is latitude South + r, column c is
        // longitude West + c.
        private const double South = 46, West = -122;
        private static readonly int[,] Heights = {
            { 100, 400, 900 },
            { 200, 1600, 700 },
            { 0, 300, 500 }
        };

        private readonly HttpListener listener = new HttpListener();

        /// <summary>
        /// Starts serving at the prefix, for example http://127.0.0.1:8080/REST/v1/.
        /// </summary>
        public ElevationServer(string prefix)
        {
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                Answer(context);
            }
        }

        private static void Answer(HttpListenerContext context)
        {
            var query = context.Request.QueryString;
            string[] points = (query["points"] ?? "").Split(',');
            double[] numbers = points.Select(ParseNumber).ToArray();
            // This stub lets any non-empty key through, unlike the real elevation service, which
            // checks the key against an account and answers 401 for one it does not know.
            if (!context.Request.Url.AbsolutePath.EndsWith("/Elevation/List"))
                Reply(context, 404, "Resource not found.");
            else if (string.IsNullOrEmpty(query["key"]))
                Reply(context, 401, "Access was denied. You may have entered your credentials incorrectly, or you might not have access to the requested resource or operation.");
            else if (numbers.Length % 2 != 0 || numbers.Any(double.IsNaN))
                Reply(context, 400, "One or more parameters are not valid: points");
            else
            {
                var heights = Enumerable.Range(0, numbers.Length / 2)
                                        .Select(i => new XElement(Rest + "int", Height(numbers[2 * i], numbers[2 * i + 1])));
                Reply(context, 200, new XElement(Rest + "ResourceSets", new XElement(Rest + "ResourceSet",
                    new XElement(Rest + "Resources", new XElement(Rest + "ElevationData",
                        new XElement(Rest + "Elevations", heights))))));
            }
        }

        private static double ParseNumber(string text)
        {
            double number;
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? number : double.NaN;
        }

        /// <summary>
        /// Bilinear interpolation in the grid, rounded to whole metres; 0 outside it.
        /// </summary>
        private static int Height(double latitude, double longitude)
        {
            double y = latitude - South, x = longitude - West;
            int rows = Heights.GetLength(0), columns = Heights.GetLength(1);
            if (y < 0 || x < 0 || y > rows - 1 || x > columns - 1)
                return 0;
            int r = Math.Min((int)y, rows - 2), c = Math.Min((int)x, columns - 2);
            double fy = y - r, fx = x - c;
            double height = Heights[r, c] * (1 - fx) * (1 - fy) + Heights[r, c + 1] * fx * (1 - fy)
                            + Heights[r + 1, c] * (1 - fx) * fy + Heights[r + 1, c + 1] * fx * fy;
            return (int)Math.Round(height, MidpointRounding.AwayFromZero);
        }

        private static void Reply(HttpListenerContext context, int status, object content)
        {
            if (content is string)
                content = new XElement(Rest + "ErrorDetails", new XElement(Rest + "string", content));
            var response = new XElement(Rest + "Response", new XElement(Rest + "StatusCode", status), content);
            byte[] body = Encoding.UTF8.GetBytes(response.ToString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/xml; charset=utf-8";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
