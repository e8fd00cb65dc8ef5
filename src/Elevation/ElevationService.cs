using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Service.Mapping.Lib.Elevation
{
    /// <summary>
    /// Client of the REST elevation web service. The app setting ElevationServiceUrl gives the
    /// service's base address; without it the public service is asked.
    /// </summary>
    public class ElevationService : IDisposable
    {
        private const string DefaultUrl = "http://dev.virtualearth.net/REST/v1/";
        private static readonly XNamespace Rest = "http://schemas.microsoft.com/search/local/ws/rest/v1";

        private readonly WebClient webClient = new WebClient { Encoding = Encoding.UTF8 };

        /// <summary>
        /// The proxy through which the service is reached.
        /// </summary>
        public IWebProxy Proxy
        {
            get { return webClient.Proxy; }
            set { webClient.Proxy = value; }
        }

        /// <summary>
        /// Returns the elevation of each point in whole metres, in the order of the points.
        /// </summary>
        /// <param name="points"></param>
        /// <param name="key">The key of the service's account.</param>
        /// <exception cref="ElevationServiceException">The service can't be reached or answers an error.</exception>
        public int[] GetElevations(List<LatLong> points, string key)
        {
            var coordinates = points.Select(point => string.Format(CultureInfo.InvariantCulture, "{0},{1}",
                                                                   point.Latitude, point.Longitude));
            string url = string.Format("{0}Elevation/List?points={1}&key={2}&output=xml",
                                       ConfigurationManager.AppSettings["ElevationServiceUrl"] ?? DefaultUrl,
                                       string.Join(",", coordinates), Uri.EscapeDataString(key ?? ""));
            try
            {
                XElement response = XElement.Parse(webClient.DownloadString(url));
                if ((string)response.Element(Rest + "StatusCode") != "200")
                    throw new ElevationServiceException(GetErrorMessage(response));
                return response.Descendants(Rest + "Elevations").Elements(Rest + "int").Select(e => (int)e).ToArray();
            }
            catch (WebException ex)
            {
                // An error answer carries the service's message in its body.
                string message = ex.Message;
                if (ex.Response != null)
                {
                    try
                    {
                        using (var reader = new StreamReader(ex.Response.GetResponseStream()))
                            message = GetErrorMessage(XElement.Parse(reader.ReadToEnd()));
                    }
                    catch (XmlException) { }
                }
                throw new ElevationServiceException(message, ex);
            }
            catch (Exception ex) when (ex is XmlException || ex is FormatException)
            {
                throw new ElevationServiceException("The elevation service answered unreadable data: " + ex.Message, ex);
            }
        }

        private static string GetErrorMessage(XElement response)
        {
            return string.Join(Environment.NewLine,
                               response.Elements(Rest + "ErrorDetails").Elements(Rest + "string").Select(e => e.Value));
        }

        public void Dispose()
        {
            webClient.Dispose();
        }
    }
}
