/*
 * Wraps a WebBrowser that hosts a map page and exposes the page's script functions as .NET methods
 * and events. Initialize installs a JavascriptCallbackObject for the page to call back, stores the
 * id and token, navigates and starts a load timer. The page's ready callback stops the timer,
 * sends the id or token, marks the control ready and raises OnReady; a timer tick that comes first
 * marks it timed out instead. Map methods check readiness, invoke a named script function, ask the
 * page whether it recorded an error, and parse the string form of the result. Two scroll bars move
 * the browser inside a container panel when the map is larger than that panel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using Service.Mapping.Lib.Elevation;
using Service.Mapping.Lib.Interop;
using Service.Mapping.Lib.Serialization;
using Service.Mapping.Lib.Util;
using Environment = System.Environment;
using MessageBox = System.Windows.Forms.MessageBox;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;
using UserControl = System.Windows.Forms.UserControl;

namespace Service.Mapping.Lib {
    /// <summary>
    ///     Describes an API compatible control wrapper around the Microsoft Bing Silverlight Mapping application.
    /// </summary>
    [DefaultEvent("OnReady"), ComVisible(true)]
    public class BingMapControl : UserControl {

        /// <summary>
        /// Each scroll bar sits in its own docked panel, and the panel's visibility is what shows
        /// or hides the bar.
        /// </summary>
        private HScrollBar hScrollBar;
        private Panel hScrollBarPanel;
        private VScrollBar vScrollBar;
        private Panel vScrollBarPanel;
        /// <summary>
        /// Set only by JavascriptCallbackObject.SilverlightReadyCallback; ThrowExceptionIfNotReady
        /// checks it before the map methods talk to the page.
        /// </summary>
        public bool IsReadyInitialized { get; private set; }
        /// <summary>
        /// Set by mapLoadTimer_Tick and never cleared, so a ready signal arriving after the timeout
        /// is ignored and the control stays uninitialized.
        /// </summary>
        public bool IsReadyTimedOut { get; private set; }
        /// <summary>
        /// Created in the constructor and disposed in Dispose; Initialize may replace its Proxy,
        /// and GetAltitudesCallback uses it from a worker thread.
        /// </summary>
        private readonly ElevationService elevationService;
        /// <summary>
        /// Stored by Initialize and sent to the page once it signals ready; GetAltitudesCallback
        /// also passes it to the elevation service.
        /// </summary>
        private string applicationId;
        /// <summary>
        /// Sent to the page only when applicationId is null or empty.
        /// </summary>
        private string securityToken;

        /// <summary>
        /// The browser's Size is MapSize and its Location inside containerPanel is ScrollPosition,
        /// so the map is scrolled by moving this control.
        /// </summary>
        private System.Windows.Forms.WebBrowser browser;
        /// <summary>
        /// Runs once per Initialize: 60000 ms, stopped by the ready callback or by its own first
        /// tick.
        /// </summary>
        private System.Windows.Forms.Timer mapLoadTimer;
        private IContainer components;
        /// <summary>
        /// The visible viewport; the scroll bars are shown when the browser is wider or taller than
        /// this panel.
        /// </summary>
        private Panel containerPanel;

        /// <summary>
        /// Raised with no message on success, and with a message when the accessibility check fails
        /// or the load timer expires, so handlers must tell these cases apart from the arguments.
        /// </summary>
        [Description("Occurs when the Bing Silverlight control is ready for use following a call to Initialize.")]
        public event EventHandler<OnReadyEventArgs> OnReady;

        /// <summary>
        /// Raised when GetAltitudesCallback finishes, whether or not the elevation lookup
        /// succeeded.
        /// </summary>
        [Description("Occurs when an asynchronous operation completed and the user is now allowed to interact with the map.")]
        public event EventHandler OnUserInputEnabled;

        /// <summary>
        /// Raised when GetAltitudesCallback starts waiting on the elevation lookup.
        /// </summary>
        [Description("Occurs when an asynchronous operation begins, during which the user should not be able to interact with the map.")]
        public event EventHandler OnUserInputDisabled;

        [Description("Occurs when the map has undo information, meaning that calling the Undo() function will undo the last operation.")]
        public event EventHandler OnUndoDataAvailable;

        [Description("Occurs when the map's target zoom level is changed.")]
        public event EventHandler<ZoomChangedEventArgs> ZoomChanged;

        [Description("Occurs when an error occurs while loading the map.")]
        public event EventHandler<OnLoadingErrorEventArgs> OnLoadingError;

        [Description("Occurs when the MapSize property changes.")]
        public event EventHandler MapSizeChanged;

        /// <summary>
        /// Raised from the page through MapImageChangedCallback; the sender is the callback object,
        /// not this control.
        /// </summary>
        [Description("Occurs when the map is animated by panning, zooming or rotating or when a label is modified.")]
        public event EventHandler MapImageChanged;

        /// <summary>
        /// The getter is fixed at false and the setter discards its value, because the control
        /// positions the browser itself with its own scroll bars.
        /// </summary>
        [Description("This property is disabled for this control.")]
        public override bool AutoScroll {
            get { return false; }
            set { /* ignored, the scrollbars are automatic */ }
        }

        /// <summary>
        ///     Gets or sets the size of the map, which can be greater than the size of the control to create scroll bars.
        /// </summary>
        [Description("The size of the map image.")]
        public Size MapSize {
            get { return browser.Size; }
            set {
                // Assigning the current size does nothing and raises no event.
                if (browser.Size != value) {
                    browser.Size = value;
                    // Pinning minimum and maximum to the same value keeps layout from resizing the
                    // browser away from the requested map size.
                    browser.MaximumSize = value;
                    browser.MinimumSize = value;
                    // Scroll bar visibility and ranges are not recomputed here; that happens only
                    // in BingMapControl_SizeChanged.
                    if (MapSizeChanged != null) {
                        var args = new EventArgs();
                        MapSizeChanged(this, args);
                    }
                }
            }
        }

        /// <summary>
        /// The position of the map image within the map container.
        /// </summary>
        public Point ScrollPosition {
            // Values are zero or negative while scrolled, because the browser is shifted left or
            // up so a later part of it falls inside containerPanel.
            get { return browser.Location; }
            set { browser.Location = value; }
        }

        /// <summary>
        ///     Throws a MapControlException if the map (Silverlight) control hasn't been initialized.
        /// </summary>
        private void ThrowExceptionIfNotReady() {
            // Only the readiness flag is checked; a timed-out control fails here as well, because
            // the flag is never set after a timeout.
            if (!IsReadyInitialized) {
                var msg = string.Format("This action can not be performed until after the mapping control{0}"
                                        + "is loaded.", Environment.NewLine);
                throw new MapControlException(msg);
            }
        }

        /// <summary>
        ///     Throws a MapControlException if the map (Silverlight) control indicates that it has encountered an exception.
        ///     Javascript exceptions are never thrown, so this method is used to detect when the Silverlight logic file has
        ///     encountered a problem.
        /// </summary>
        private void ThrowExceptionIfHasLastError() {
            // Costs one script round trip, plus a second one when an error is present.
            bool isLastError = HasLastError();
            if (isLastError) {
                string error = GetLastError();
                // The page's error text is placed after a blank line in the exception message.
                var msg = string.Format("A map control exception has occurred{0}{0}{1}", Environment.NewLine, error);
                throw new MapControlException(msg);
            }
        }

        /*
         * Call Javascript function(s)
         * 
         * This is a convenience wrapper around the Invoke call to call Javascript functions and methods
         * 
         * functionName - the name of the Javascript function to be called
         * args - the arguments being passed into the Javascript function
         * 
         * returns - whatever the Javascript function would return, null for void functions
         * 
         * This version of this function does not check the map for an error afterwards.
         */

        private object CallJavascriptFunctionWithoutErrorChecking(string functionName, params object[] args) {
            // Every script call, including the error queries, goes through here; nothing in this
            // method checks readiness or errors.
            HtmlDocument document = browser.Document;

            object o;
            // A call with no arguments uses the single-parameter InvokeScript overload; otherwise
            // the argument array is forwarded as positional script arguments.
            if (args == null || args.Length == 0)
                o = document.InvokeScript(functionName);
            else
                o = document.InvokeScript(functionName, args);

            return o;
        }

        /// <summary>
        ///     Calls the specified Javascript function with the specified arguments and throws a MapControlException if the
        ///     map reports an error afterwards.
        /// </summary>
        /// <param name="functionName"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        private object CallJavascriptFunction(string functionName, params object[] args) {
            // The error query runs after every wrapped call, so a single map method costs at least
            // two script round trips.
            object o = CallJavascriptFunctionWithoutErrorChecking(functionName, args);
            ThrowExceptionIfHasLastError();
            return o;
        }

        /// <summary>
        ///     Returns whether the map (Silverlight) control has encountered an exception.
        ///     Javascript exceptions are never thrown, so this method is used to detect when the Silverlight logic file has
        ///     encountered a problem.
        /// </summary>
        /// <returns></returns>
        private bool HasLastError() {
            // Uses the unchecked call so the error query cannot recurse into itself.
            object o = CallJavascriptFunctionWithoutErrorChecking("hasLastError");
            string oStr = o.ToString();
            // The page must return a value whose string form is a boolean literal such as true or
            // false, in any letter case; anything else makes bool.Parse throw.
            bool result = bool.Parse(oStr);
            return result;
        }

        /// <summary>
        ///     If the map (Silverlight) control has encountered an exception, this method returns a description of the exception.
        ///     Javascript exceptions are never thrown, so this method is used to detect when the Silverlight logic file has
        ///     encountered a problem.
        /// </summary>
        /// <returns></returns>
        private string GetLastError() {
            object o = CallJavascriptFunctionWithoutErrorChecking("getLastError");
            string oStr = o.ToString();
            return oStr;
        }

        /// <summary>
        ///     Returns whether the map page responds to the accessibility check.
        /// </summary>
        /// <returns></returns>
        private bool CheckAccessibility() {
            // Sent without the error query, because DocumentCompleted calls it before the page has
            // reported ready.
            object o = CallJavascriptFunctionWithoutErrorChecking("checkAccessibility");
            // Only whether the result is null matters; its content is ignored.
            bool success = o != null;
            return success;
        }

        #region Set wrappers
        /// <summary>
        /// Called from SilverlightReadyCallback before IsReadyInitialized is set, so it must not
        /// call ThrowExceptionIfNotReady; it still runs the error check.
        /// </summary>
        private void SetApplicationId(string applicationid) {
            CallJavascriptFunction("setApplicationId", applicationid);
        }

        private void SetSecurityToken(string token) {
            CallJavascriptFunction("setSecurityToken", token);
        }
        #endregion

        #region Labels

        /// <summary>
        ///     Creates a label with the specified information.
        /// </summary>
        /// <param name="addressIndex"></param>
        /// <param name="formId"></param>
        /// <param name="title"></param>
        /// <param name="line1"></param>
        /// <param name="line2"></param>
        /// <param name="price"></param>
        /// <param name="thumbnailImage"></param>
        public void CreateUpperRightLabel(AddressType addressType, int addressIndex, string formId, string title,
                                          string line1, string line2, string price, string assessorsParcelNumber,
                                          Image thumbnailImage) {
            // Computes the top-right corner of the visible part of the map in browser coordinates;
            // e.g. Location (-100, -40), container width 495 and map width 800 give x2 = 100, y2 =
            // 40, width = 495, and a point of (590, 43).
            Point scrollPosition = browser.Location;
            int x = scrollPosition.X;
            int y = scrollPosition.Y;

            int x2 = -x;
            int y2 = -y;

            int containerWidth = containerPanel.Width;
            int mapWidth = MapSize.Width;
            // Takes the smaller of container and map width, so a map narrower than the viewport
            // anchors to its own right edge, e.g. map width 300 at Location (0, 0) gives x3 = 295.
            int width = (containerWidth > mapWidth) ? mapWidth : containerWidth;
            int x3 = x2 + width;
            int y3 = y2;

            // Insets the anchor 5 pixels left of and 3 pixels below the corner.
            x3 -= 5;
            y3 += 3;

            var position = new Point(x3, y3);

            CreateViewportPositionedLabel(addressType, addressIndex, formId, position, title, line1, line2, price, assessorsParcelNumber, thumbnailImage);
        }

        /// <summary>
        ///     Creates a label with the specified information.
        /// </summary>
        /// <param name="addressIndex"></param>
        /// <param name="formId"></param>
        /// <param name="title"></param>
        /// <param name="line1"></param>
        /// <param name="line2"></param>
        /// <param name="price"></param>
        /// <param name="thumbnailImage"></param>
        public void CreateViewportPositionedLabel(AddressType addressType, int addressIndex, string formId,
                                                  Point viewportPoint, string title, string line1, string line2,
                                                  string price, string assessorsParcelNumber, Image thumbnailImage) {
            // Both label-creating methods check readiness before anything else.
            ThrowExceptionIfNotReady();

            int addressTypeInt = (int) addressType;
            int x = viewportPoint.X;
            int y = viewportPoint.Y;

            // A null image becomes a null argument, so the page receives no thumbnail data.
            string thumbnailImageBase64 = CreateThumbnailImageBase64(thumbnailImage);

            // Arguments are positional, so their order here must match the page function's
            // parameter order.
            CallJavascriptFunction("createViewportPositionedLabel", addressTypeInt, addressIndex, formId, x, y, title, line1, line2, price, assessorsParcelNumber,
                                   thumbnailImageBase64);
        }

        /// <summary>
        ///     Creates a label with the specified information.
        /// </summary>
        /// <param name="addressIndex"></param>
        /// <param name="latitude"></param>
        /// <param name="longitude"></param>
        /// <param name="formId"></param>
        /// <param name="title"></param>
        /// <param name="line1"></param>
        /// <param name="line2"></param>
        /// <param name="price"></param>
        /// <param name="thumbnailImage"></param>
        /// <exception cref="MapControlException"></exception>
        public void CreateLabel(AddressType addressType, int addressIndex, string formId, double longitude,
                                double latitude, string title, string line1, string line2, string price,
                                string assessorsParcelNumber, Image thumbnailImage) {
            // Longitude comes before latitude in both this method's parameters and the script
            // arguments.
            ThrowExceptionIfNotReady();

            int addressTypeInt = (int) addressType;

            string thumbnailImageBase64 = CreateThumbnailImageBase64(thumbnailImage);

            CallJavascriptFunction("createLabel", addressTypeInt, addressIndex, formId, longitude, latitude, title,
                                   line1, line2, price, assessorsParcelNumber, thumbnailImageBase64);
        }

        /// <summary>
        /// Scales the image into a 300 by 300 box keeping its aspect ratio, encodes it as JPEG and
        /// returns the bytes as Base64, or null when no image is given.
        /// </summary>
        private string CreateThumbnailImageBase64(Image thumbnailImage) {
            if (thumbnailImage != null) {
                // ensure that the aspect ratio is maintained
                var maxWidth = 300;
                var maxHeight = 300;
                var widthD = (double)thumbnailImage.Width;
                var heightD = (double)thumbnailImage.Height;
                // Landscape example: 800 by 600 gives ratio 0.75, so the output is 300 by 225;
                // portrait 600 by 800 gives 225 by 300, and a square stays 300 by 300.
                if (widthD > heightD) {
                    var ratio = heightD / widthD;
                    var heightDA = ratio * maxHeight;
                    // Flooring keeps the scaled side at or below the box.
                    maxHeight = (int)Math.Floor(heightDA);
                }
                else if (heightD > widthD) {
                    var ratio = widthD / heightD;
                    var widthDA = ratio * maxWidth;
                    maxWidth = (int) Math.Floor(widthDA);
                }

                // Images smaller than the box are enlarged, because the long side is always drawn
                // at 300 pixels.
                using (var bitmap = new Bitmap(maxWidth, maxHeight)) {
                    using (Graphics graphics = Graphics.FromImage(bitmap)) {
                        graphics.DrawImage(thumbnailImage, 0, 0, maxWidth, maxHeight);
                    }

                    using (var mem = new MemoryStream()) {
                        ImageFormat format = ImageFormat.Jpeg;
                        bitmap.Save(mem, format);
                        // ToArray copies the encoded bytes, so they stay valid after the stream
                        // and bitmap are disposed.
                        byte[] bytes = mem.ToArray();

                        string base64String = Convert.ToBase64String(bytes);
                        return base64String;
                    }
                }
            }
            else {
                return null;
            }
        }

        /// <summary>
        /// Like the other map methods, checks readiness first and then calls the page function of
        /// the same name with error checking.
        /// </summary>
        public void ClearAllLabels() {
            ThrowExceptionIfNotReady();

            CallJavascriptFunction("clearAllLabels");
        }

        public void ClearAllMarkups()
        {
            ThrowExceptionIfNotReady();

            CallJavascriptFunction("clearAllMarkups");
        }

        /// <summary>
        /// Colors travel as the signed 32-bit ARGB value, e.g. opaque red is 0xFFFF0000, sent as
        /// -65536.
        /// </summary>
        public void SetLabelBorderColor(AddressType addressType, Color color) {
            ThrowExceptionIfNotReady();

            var addressTypeInt = (int) addressType;
            var colorInt = color.ToArgb();
            CallJavascriptFunction("setLabelBorderColor", addressTypeInt, colorInt);
        }

        /// <summary>
        /// Parses the page's decimal result back into the ARGB value; -65536 becomes opaque red
        /// again, while a non-integer result makes int.Parse throw.
        /// </summary>
        public Color GetLabelBorderColor(AddressType addressType)
        {
            ThrowExceptionIfNotReady();

            var addressTypeInt = (int)addressType;
            object o = CallJavascriptFunction("getLabelBorderColor", addressTypeInt);
            var str = o.ToString();
            var value = int.Parse(str);
            Color color = Color.FromArgb(value);
            return color;
        }

        /// <summary>
        /// Same ARGB encoding as SetLabelBorderColor, for the text color of the given address type.
        /// </summary>
        public void SetLabelTextColor(AddressType addressType, Color color) {
            ThrowExceptionIfNotReady();

            var addressTypeInt = (int)addressType;
            var colorInt = color.ToArgb();
            CallJavascriptFunction("setLabelTextColor", addressTypeInt, colorInt);
        }

        /// <summary>
        /// Same parsing as GetLabelBorderColor, for the text color.
        /// </summary>
        public Color GetLabelTextColor(AddressType addressType) {
            ThrowExceptionIfNotReady();

            var addressTypeInt = (int)addressType;
            object o = CallJavascriptFunction("getLabelTextColor", addressTypeInt);
            var str = o.ToString();
            var value = int.Parse(str);
            Color color = Color.FromArgb(value);
            return color;
        }

        /// <summary>
        /// Same ARGB encoding as SetLabelBorderColor, for the background color.
        /// </summary>
        public void SetLabelBackColor(AddressType addressType, Color color) {
            ThrowExceptionIfNotReady();

            var addressTypeInt = (int)addressType;
            var colorInt = color.ToArgb();
            CallJavascriptFunction("setLabelBackColor", addressTypeInt, colorInt);
        }

        /// <summary>
        /// Same parsing as GetLabelBorderColor, for the background color.
        /// </summary>
        public Color GetLabelBackColor(AddressType addressType) {
            ThrowExceptionIfNotReady();

            var addressTypeInt = (int)addressType;
            object o = CallJavascriptFunction("getLabelBackColor", addressTypeInt);
            var str = o.ToString();
            var value = int.Parse(str);
            Color color = Color.FromArgb(value);
            return color;
        }

        public void SetUsingArrowLabels(bool usingArrowLabels)
        {
            ThrowExceptionIfNotReady();

            CallJavascriptFunction("setUsingArrowLabels", usingArrowLabels);
        }

        /// <summary>
        /// The boolean getters in this region share one pattern: the page's result is turned into a
        /// string and passed to bool.Parse, which throws on anything but a boolean literal.
        /// </summary>
        public bool GetUsingArrowLabels()
        {
            ThrowExceptionIfNotReady();

            object o = CallJavascriptFunction("getUsingArrowLabels");
            var str = o.ToString();
            var value = bool.Parse(str);
            return value;
        }

        public void SetLabelScale(double scale)
        {
            ThrowExceptionIfNotReady();

            CallJavascriptFunction("setLabelScale", scale);
        }

        /// <summary>
        /// The scale is read back by parsing the string form of the page's result as a double.
        /// </summary>
        public double GetLabelScale()
        {
            ThrowExceptionIfNotReady();

            object o = CallJavascriptFunction("getLabelScale");
            var str = o.ToString();
            var value = Double.Parse(str);
            return value;
        }

        public void SetShowThumbnail(bool showThumbnail)
        {
            ThrowExceptionIfNotReady();

            CallJavascriptFunction("setShowThumbnail", showThumbnail);
        }

        public bool GetShowThumbnail()
        {
            ThrowExceptionIfNotReady();

            object o = CallJavascriptFunction("getShowThumbnail");
            var str = o.ToString();
            var value = bool.Parse(str);
            return value;
        }

        public void SetShowPrice(bool showPrice)
        {
            ThrowExceptionIfNotReady();

            CallJavascriptFunction("setShowPrice", showPrice);
        }

        public bool GetShowPrice()
        {
            ThrowExceptionIfNotReady();

            object o = CallJavascriptFunction("getShowPrice");
            var str = o.ToString();
            var value = bool.Parse(str);
            return value;
        }

        public void SetShowProximity(bool showProximity)
        {
            ThrowExceptionIfNotReady();

            CallJavascriptFunction("setShowProximity", showProximity);
        }

        public bool GetShowProximity()
        {
            ThrowExceptionIfNotReady();

            object o = CallJavascriptFunction("getShowProximity");
            var str = o.ToString();
            var value = bool.Parse(str);
            return value;
        }

        public void SetShowAssessorsParcelNumber(bool showAssessorsParcelNumber)
        {
            ThrowExceptionIfNotReady();

            CallJavascriptFunction("setShowAssessorsParcelNumber", showAssessorsParcelNumber);
        }

        public bool GetShowAssessorsParcelNumber()
        {
            ThrowExceptionIfNotReady();

            object o = CallJavascriptFunction("getShowAssessorsParcelNumber");
            var str = o.ToString();
            var value = bool.Parse(str);
            return value;
        }

        public void SetShowProximityAsMiles(bool showProximityAsMiles)
        {
            ThrowExceptionIfNotReady();

            CallJavascriptFunction("setShowProximityAsMiles", showProximityAsMiles);
        }

        public bool GetShowProximityAsMiles()
        {
            ThrowExceptionIfNotReady();

            object o = CallJavascriptFunction("getShowProximityAsMiles");
            var str = o.ToString();
            var value = bool.Parse(str);
            return value;
        }
        #endregion

        #region Map Methods

        public void ZoomIn()
        {
            ThrowExceptionIfNotReady();

            CallJavascriptFunction("zoomIn");
        }

        public void ZoomOut()
        {
            ThrowExceptionIfNotReady();

            CallJavascriptFunction("zoomOut");
        }

        /// <summary>
        /// Returns the page's zoom parsed as a double; ZoomChanged reports changes pushed from the
        /// page through FireZoomChanged.
        /// </summary>
        public double GetZoom()
        {
            ThrowExceptionIfNotReady();

            object o = CallJavascriptFunction("getZoom");
            var str = o.ToString();
            var value = double.Parse(str);
            return value;
        }

        public void SetZoom(double zoomLevel)
        {
            ThrowExceptionIfNotReady();

            CallJavascriptFunction("setZoom", zoomLevel);
        }

        public void BirdsEyeRotateLeft() {
            ThrowExceptionIfNotReady();

            CallJavascriptFunction("birdsEyeRotateLeft");
        }

        public void BirdsEyeRotateRight() {
            ThrowExceptionIfNotReady();

            CallJavascriptFunction("birdsEyeRotateRight");
        }

        /// <summary>
        /// The enum is sent as its integer value, so the page must use the same numbering.
        /// </summary>
        public void SetMapMode(SerializableMapMode mapMode) {
            ThrowExceptionIfNotReady();

            int mapModeInt = (int) mapMode;
            CallJavascriptFunction("setMapMode", mapModeInt);
        }

        /// <summary>
        /// The parsed integer is cast without checking it against the defined SerializableMapMode
        /// members.
        /// </summary>
        public SerializableMapMode GetMapMode() {
            ThrowExceptionIfNotReady();

            object o = CallJavascriptFunction("getMapMode");
            var str = o.ToString();
            var mapModeInt = int.Parse(str);
            var mapMode = (SerializableMapMode) mapModeInt;
            return mapMode;
        }

        /// <summary>
        /// The page's answer is parsed as a boolean and returned to the caller.
        /// </summary>
        public bool SetMarkupTool(string tool)
        {
            ThrowExceptionIfNotReady();

            object o = CallJavascriptFunction("setMarkupTool", tool);
            var str = o.ToString();
            var result = bool.Parse(str);
            return result;
        }

        /// <summary>
        /// Returns the string form of whatever the page returns.
        /// </summary>
        public String GetMarkupTool()
        {
            ThrowExceptionIfNotReady();

            object o = CallJavascriptFunction("getMarkupTool");
            var str = o.ToString();
            return str;
        }

        public void SetMarkupProperty(string name, string value) {
            ThrowExceptionIfNotReady();

            CallJavascriptFunction("setMarkupProperty", name, value);
        }

        /// <summary>
        /// Returns the string form of the page's value for the named markup property.
        /// </summary>
        public string GetMarkupProperty(string name) {
            ThrowExceptionIfNotReady();

            object o = CallJavascriptFunction("getMarkupProperty", name);
            var str = o.ToString();
            return str;
        }

        /// <summary>
        /// Readiness is checked inside SaveMap; the snapshot XML is deserialized and only its label
        /// list is returned.
        /// </summary>
        public List<SerializableLabelManagerState> GetLocationData() {
            string xml = SaveMap();
            var mapData = GenericXmlSerializer<SerializableMapState>.Deserialize(xml);

            List<SerializableLabelManagerState> labelManagerStates = mapData.Labels;
            // A snapshot without labels yields an empty list rather than null.
            if (labelManagerStates == null) {
                labelManagerStates = new List<SerializableLabelManagerState>(1);
            }

            return labelManagerStates;
        }

        /// <summary>
        ///     Returns the map snapshot xml string.
        /// </summary>
        /// <exception cref="MapControlException"></exception>
        /// <returns></returns>
        public string SaveMap() {
            // Returns the string form of the page's result, which GetLocationData expects to be
            // SerializableMapState XML.
            ThrowExceptionIfNotReady();

            object o = CallJavascriptFunction("saveMap");
            var xml = o.ToString();
            return xml;
        }

        /// <summary>
        ///     Loads the provided map snapshot xml into the map.
        /// </summary>
        /// <param name="xml"></param>
        /// <exception cref="MapControlException"></exception>
        public void LoadMap(string xml) {
            // The XML is passed to the page unchanged; any problem is reported only through the
            // page's error state.
            ThrowExceptionIfNotReady();

            CallJavascriptFunction("loadMap", xml);
        }

        /// <summary>
        ///     Tells the map to take all roads, labels and markups and fit them in the current viewport at the maximum zoom that
        ///     will allow all points to fit.
        /// </summary>
        /// <exception cref="MapControlException"></exception>
        public void ViewBestFit() {
            ThrowExceptionIfNotReady();

            CallJavascriptFunction("viewBestFit");
        }

        /// <summary>
        ///     Shows or hides the labels.
        /// </summary>
        /// <param name="visible"></param>
        /// <exception cref="MapControlException"></exception>
        public void SetLabelVisibility(bool visible) {
            ThrowExceptionIfNotReady();

            CallJavascriptFunction("setLabelVisibility", visible);
        }

        /// <summary>
        ///     Shows or hides the markups.
        /// </summary>
        /// <param name="visible"></param>
        /// <exception cref="MapControlException"></exception>
        public void SetMarkupVisibility(bool visible) {
            ThrowExceptionIfNotReady();

            CallJavascriptFunction("setMarkupVisibility", visible);
        }

        /// <summary>
        ///     Reverts the last operation done.
        /// </summary>
        /// <exception cref="MapControlException"></exception>
        public void Undo() {
            ThrowExceptionIfNotReady();

            CallJavascriptFunction("undo");
        }
        #endregion Map Methods

        public bool GetLabelVisibility()
        {
            ThrowExceptionIfNotReady();

            object o = CallJavascriptFunction("getLabelVisibility");
            var str = o.ToString();
            var result = bool.Parse(str);
            return result;
        }

        /// <summary>
        /// Creates an image of what's currently seen in the Javascript map control.
        /// </summary>
        /// <returns>A memory backed System.Drawing.Image holding the visible contents of the map.</returns>
        public Image CreateImage() {
            // The bitmap is sized to the whole browser, i.e. MapSize, not to the visible
            // container, so scrolled-out parts are included.
            ThrowExceptionIfNotReady();

            int width = browser.Width;
            int height = browser.Height;
            var sourceSize = new Rectangle(0, 0, width, height);

            Image image = null;
            try {
                image = new Bitmap(width, height);

                using (Graphics graphics = Graphics.FromImage(image)) {
                    // The device context must be released before the Graphics is disposed; the
                    // finally block does so.
                    var hdc = graphics.GetHdc();
                    object documentObj = browser.ActiveXInstance;
                    // GetIUnknownForObject adds a COM reference, which the finally block balances
                    // with Marshal.Release.
                    var ptr = Marshal.GetIUnknownForObject(documentObj);
                    try {
                        int result = Ole32.OleDraw(ptr, 1, hdc, ref sourceSize);

                        // A non-zero status from OleDraw becomes a MapControlException carrying
                        // that status code.
                        if (result != 0) {
                            var msg =
                                string.Format("An error occurred while creating the map image.{0}{0}Status Code = {1}",
                                              Environment.NewLine, result);
                            throw new MapControlException(msg);
                        }
                    }
                    finally {
                        // Runs on success and failure alike, releasing the COM reference before
                        // the device context.
                        Marshal.Release(ptr);
                        graphics.ReleaseHdc(hdc);
                    }
                }

                // On success the caller owns the image and must dispose it.
                return image;
            }
            catch (Exception) {
                // On any failure the partly built bitmap is disposed before the exception is
                // rethrown.
                if (image != null) {
                    image.Dispose();
                }
                throw;
            }
        }

        #region Scrolling
        /// <summary>
        /// Maps the scroll value onto a browser offset between 0 and containerHeight -
        /// browserHeight, keeping the current X.
        /// </summary>
        private void UpdateVerticalScrollPosition() {
            double value = vScrollBar.Value;
            double max = vScrollBar.Maximum;
            double views = vScrollBar.LargeChange;
            double containerHeight = containerPanel.Height;
            double browserHeight = browser.Height;
            int browserX = browser.Location.X;

            // The denominator is the largest Value a user can reach; e.g. Maximum 100 and
            // LargeChange 54 give 47, so container 547, browser 1000 and Value 23 give -453 * 23 /
            // 47 = -221.7.
            double y = (containerHeight - browserHeight) * value/(max - views + 1);

            // Flooring makes -221.7 become -222, so fractional offsets round toward the far end.
            int intY = (int) Math.Floor(y);

            var point = new Point(browserX, intY);

            ScrollPosition = point;
        }

        /// <summary>
        /// Horizontal counterpart of UpdateVerticalScrollPosition; it keeps the current Y so each
        /// axis is updated independently.
        /// </summary>
        private void UpdateHorizontalScrollPosition() {
            double value = hScrollBar.Value;
            double max = hScrollBar.Maximum;
            double views = hScrollBar.LargeChange;
            double containerWidth = containerPanel.Width;
            double browserWidth = browser.Width;

            // At Value 0 the offset is 0; at the largest reachable Value it is containerWidth -
            // browserWidth, aligning the right edges.
            double x = (containerWidth - browserWidth)*value/(max - views + 1);

            int intX = (int) Math.Floor(x);

            int browserY = browser.Location.Y;

            var point = new Point(intX, browserY);

            ScrollPosition = point;
        }

        #endregion

        #region Initializer
        /// <summary>
        ///     Loads the Bing Maps Silverlight control.
        /// </summary>
        /// <param name="url">The url of the map control host page.</param>
        /// <param name="proxy">The proxy that will be filled in the ElevationsService. May be null.</param>
        public void Initialize(string url, string applicationId, string securityToken, IWebProxy proxy) {
            // A null proxy leaves the elevation service's existing proxy in place.
            if (proxy != null)
                elevationService.Proxy = proxy;

            var callbackObject = new JavascriptCallbackObject(this);

            // Installed before navigation so the page's scripts can reach the callback object as
            // soon as they run.
            browser.ObjectForScripting = callbackObject;

            this.applicationId = applicationId;
            this.securityToken = securityToken;

            // Readiness is signalled later by the page through SilverlightReadyCallback; this call
            // returns without waiting.
            browser.Navigate(url);

            // Started after navigation; if it ticks before the ready callback, the control is
            // marked timed out for good.
            mapLoadTimer.Start();
        }
        #endregion

        #region Window
        /// <summary>
        /// The elevation service and the components container, which owns mapLoadTimer, are
        /// disposed only on an explicit dispose.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                elevationService.Dispose();

                if (components != null) {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Raised only around the elevation lookup in GetAltitudesCallback.
        /// </summary>
        private void FireOnUserInputEnabled() {
            if (OnUserInputEnabled != null) {
                var args = new EventArgs();
                OnUserInputEnabled(this, args);
            }
        }

        private void FireOnUserInputDisabled() {
            if (OnUserInputDisabled != null) {
                var args = new EventArgs();
                OnUserInputDisabled(this, args);
            }
        }
        #endregion

        #region EventHandlers
        /// <summary>
        /// Runs the accessibility check only when OnReady has subscribers; success is not reported
        /// here but by SilverlightReadyCallback.
        /// </summary>
        private void browser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e) {
            if (OnReady != null) {
                bool accessible = CheckAccessibility();
                // On failure OnReady is raised with a message but the load timer keeps running, so
                // a later timeout can raise OnReady a second time.
                if (!accessible) {
                    var message =
                        "The map could not be downloaded.  Please check your Internet connection.";
                    var args = new OnReadyEventArgs(message);
                    OnReady(this, args);
                }
            }
        }

        /// <summary>
        /// Stopping first makes the timer fire once.
        /// </summary>
        private void mapLoadTimer_Tick(object sender, EventArgs e) {
            mapLoadTimer.Stop();

            // Set before raising OnReady so that a late ready callback is ignored.
            IsReadyTimedOut = true;

            if (OnReady != null) {
                var message = "The application timed out while waiting for the map to load.";
                var args = new OnReadyEventArgs(message);
                OnReady(this, args);
            }
        }

        /// <summary>
        /// Resetting the value moves the browser back to the top, and the container width is
        /// reduced by the vertical bar's width while that bar is visible.
        /// </summary>
        private void vScrollBarPanel_VisibleChanged(object sender, EventArgs e) {
            vScrollBar.Value = 0;
            var width = Width;
            if (vScrollBarPanel.Visible) {
                int scrollbarWidth = vScrollBarPanel.Width;
                width -= scrollbarWidth;
            }
            containerPanel.Width = width;
        }

        private void vScrollBar_ValueChanged(object sender, EventArgs e) {
            UpdateVerticalScrollPosition();
        }

        private void hScrollBar_ValueChanged(object sender, EventArgs e) {
            UpdateHorizontalScrollPosition();
        }

        /// <summary>
        /// A zero size is skipped; otherwise scroll bar visibility, sizes and ranges are recomputed
        /// and the browser is repositioned.
        /// </summary>
        private void BingMapControl_SizeChanged(object sender, EventArgs e) {
            if (!Size.IsEmpty) {
                // we need to adjust the scroll bars, because the view port has changed
                int containerWidth = containerPanel.Width;
                int containerHeight = containerPanel.Height,
                    browserWidth = browser.Width,
                    browserHeight = browser.Height;
                bool browserExceedsContainerHorizontally =
                    browserWidth > containerWidth,
                    browserExceedsContainerVertically =
                        browserHeight > containerHeight;

                // A bar is shown only when the browser exceeds the container on that axis; an
                // equal size hides it.
                hScrollBarPanel.Visible = browserExceedsContainerHorizontally;
                vScrollBarPanel.Visible = browserExceedsContainerVertically;

                // The bottom panel spans the full control width, as in the designer layout (512
                // wide under a 547-high right panel), so the horizontal bar is shortened to leave
                // room for the vertical one.
                if (browserExceedsContainerHorizontally) {
                    var hScrollBarWidth = hScrollBarPanel.Width;
                    if (browserExceedsContainerVertically) {
                        var verticalBarWidth =
                            vScrollBar.Width;
                        hScrollBarWidth -= verticalBarWidth;
                    }
                    hScrollBar.Width = hScrollBarWidth;
                }

                // LargeChange is set to the visible fraction of Maximum and the old relative
                // position is kept; e.g. Maximum 100, container 547, browser 1000 give LargeChange
                // 54, and Value 45 with old LargeChange 10 becomes floor(45 / 90 * 46) = 23.
                if (browserExceedsContainerVertically) {
                    // the vertical scrollbar is shown, adjust its parameters
                    double scrollMax = vScrollBar.Maximum,
                        viewport1 =
                            vScrollBar
                                .LargeChange, // the size of the area not hidden behind the scroll bar
                        scrollX = vScrollBar.Maximum -
                                  viewport1; // the distance between one end of the scroll bar and the other
                    double scrollPosition =
                            vScrollBar.Value,
                        relativeScrollPosition = scrollPosition/scrollX;
                    double containerSize =
                            containerHeight,
                        browserSize = browserHeight;
                    double viewport2 = Math.Floor( // the area that will not be hidden behind the scroll bar
                        containerSize/browserSize*scrollMax);
                    vScrollBar.LargeChange = (int) viewport2;
                    double scrollMax2 = vScrollBar.Maximum - viewport2,
                        newScrollPosition = Math.Floor(
                            relativeScrollPosition*scrollMax2);
                    vScrollBar.Value = (int) newScrollPosition;
                }
                else {
                    // the vertical scrollbar is hidden, so just move the browser
                    vScrollBar.Value = 0;
                }

                // Same recalculation as the vertical case, using widths and the horizontal bar.
                if (browserExceedsContainerHorizontally) {
                    // the horizontal scrollbar is shown, ajdust its parameters
                    double scrollMax = hScrollBar.Maximum,
                        viewport1 = hScrollBar.LargeChange,
                        scrollX = hScrollBar.Maximum - viewport1;
                    double scrollPosition = hScrollBar.Value,
                        relativeScrollPosition = scrollPosition/scrollX;
                    double containerSize = containerWidth,
                        browserSize = browserWidth;
                    double viewport2 = Math.Floor(
                        containerSize/browserSize*scrollMax);
                    hScrollBar.LargeChange = (int) viewport2;
                    double scrollMax2 = hScrollBar.Maximum - viewport2;
                    double newScrollPosition = Math.Floor(
                        relativeScrollPosition*scrollMax2);
                    hScrollBar.Value = (int) newScrollPosition;
                }
                else {
                    // the horizontal scrollbar is hidden, so just move the browser
                    hScrollBar.Value = 0;
                }

                // Called directly because ValueChanged does not fire when a Value is reassigned
                // unchanged, yet the container size may have changed the offset.
                UpdateVerticalScrollPosition();
                UpdateHorizontalScrollPosition();
            }
        }
        #endregion

        #region Browser
        #region Bing
        #region Lib
        /// <summary>
        /// Builds the child controls before creating the elevation service.
        /// </summary>
        public BingMapControl() {
            InitializeComponent();

            elevationService = new ElevationService();
        }

        /// <summary>
        /// Lays out the browser at a fixed 416 by 530 inside a filling container panel, with a
        /// 17-pixel scroll bar panel docked right and another docked bottom, and wires the browser,
        /// timer, scroll bar and size events.
        /// </summary>
        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            this.browser = new System.Windows.Forms.WebBrowser();
            this.mapLoadTimer = new System.Windows.Forms.Timer(this.components);
            this.hScrollBarPanel = new System.Windows.Forms.Panel();
            this.hScrollBar = new System.Windows.Forms.HScrollBar();
            this.vScrollBarPanel = new System.Windows.Forms.Panel();
            this.vScrollBar = new System.Windows.Forms.VScrollBar();
            this.containerPanel = new System.Windows.Forms.Panel();
            this.hScrollBarPanel.SuspendLayout();
            this.vScrollBarPanel.SuspendLayout();
            this.containerPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // browser
            // 
            this.browser.AllowNavigation = false;
            this.browser.AllowWebBrowserDrop = false;
            this.browser.IsWebBrowserContextMenuEnabled = false;
            this.browser.Location = new System.Drawing.Point(0, 0);
            this.browser.Margin = new System.Windows.Forms.Padding(0);
            this.browser.MaximumSize = new System.Drawing.Size(416, 530);
            this.browser.MinimumSize = new System.Drawing.Size(416, 530);
            this.browser.Name = "browser";
            this.browser.ScriptErrorsSuppressed = true;
            this.browser.ScrollBarsEnabled = false;
            this.browser.Size = new System.Drawing.Size(416, 530);
            this.browser.TabIndex = 0;
            this.browser.WebBrowserShortcutsEnabled = false;
            this.browser.DocumentCompleted += new System.Windows.Forms.WebBrowserDocumentCompletedEventHandler(this.browser_DocumentCompleted);
            // 
            // mapLoadTimer
            // 
            this.mapLoadTimer.Interval = 60000;
            this.mapLoadTimer.Tick += new System.EventHandler(this.mapLoadTimer_Tick);
            // 
            // hScrollBarPanel
            // 
            this.hScrollBarPanel.Controls.Add(this.hScrollBar);
            this.hScrollBarPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.hScrollBarPanel.Location = new System.Drawing.Point(0, 547);
            this.hScrollBarPanel.MaximumSize = new System.Drawing.Size(1000000000, 17);
            this.hScrollBarPanel.MinimumSize = new System.Drawing.Size(0, 17);
            this.hScrollBarPanel.Name = "hScrollBarPanel";
            this.hScrollBarPanel.Size = new System.Drawing.Size(512, 17);
            this.hScrollBarPanel.TabIndex = 2;
            // 
            // hScrollBar
            // 
            this.hScrollBar.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.hScrollBar.Location = new System.Drawing.Point(0, 0);
            this.hScrollBar.Name = "hScrollBar";
            this.hScrollBar.Size = new System.Drawing.Size(512, 17);
            this.hScrollBar.TabIndex = 1;
            this.hScrollBar.ValueChanged += new System.EventHandler(this.hScrollBar_ValueChanged);
            // 
            // vScrollBarPanel
            // 
            this.vScrollBarPanel.Controls.Add(this.vScrollBar);
            this.vScrollBarPanel.Dock = System.Windows.Forms.DockStyle.Right;
            this.vScrollBarPanel.Location = new System.Drawing.Point(495, 0);
            this.vScrollBarPanel.MaximumSize = new System.Drawing.Size(17, 9999999);
            this.vScrollBarPanel.MinimumSize = new System.Drawing.Size(17, 0);
            this.vScrollBarPanel.Name = "vScrollBarPanel";
            this.vScrollBarPanel.Size = new System.Drawing.Size(17, 547);
            this.vScrollBarPanel.TabIndex = 3;
            this.vScrollBarPanel.VisibleChanged += new System.EventHandler(this.vScrollBarPanel_VisibleChanged);
            // 
            // vScrollBar
            // 
            this.vScrollBar.Dock = System.Windows.Forms.DockStyle.Fill;
            this.vScrollBar.Location = new System.Drawing.Point(0, 0);
            this.vScrollBar.Name = "vScrollBar";
            this.vScrollBar.Size = new System.Drawing.Size(17, 547);
            this.vScrollBar.TabIndex = 2;
            this.vScrollBar.ValueChanged += new System.EventHandler(this.vScrollBar_ValueChanged);
            // 
            // containerPanel
            // 
            this.containerPanel.Controls.Add(this.browser);
            this.containerPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.containerPanel.Location = new System.Drawing.Point(0, 0);
            this.containerPanel.Name = "containerPanel";
            this.containerPanel.Size = new System.Drawing.Size(495, 547);
            this.containerPanel.TabIndex = 4;
            // 
            // BingMapControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.containerPanel);
            this.Controls.Add(this.vScrollBarPanel);
            this.Controls.Add(this.hScrollBarPanel);
            this.Name = "BingMapControl";
            this.Size = new System.Drawing.Size(512, 564);
            this.SizeChanged += new System.EventHandler(this.BingMapControl_SizeChanged);
            this.hScrollBarPanel.ResumeLayout(false);
            this.vScrollBarPanel.ResumeLayout(false);
            this.containerPanel.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion
        #endregion
        #endregion

        /*
         * BingMapControl::JavascriptCallbackObject
         *
         * The javascript callback object contains methods that the javascript of the map page can call.
         * From a javascript perspective, the object is externally just a container, whose functions are what matter.
         */
        [ComVisible(true)]
        public class JavascriptCallbackObject {
            /// <summary>
            /// Back reference through which every callback reaches the outer control's private
            /// fields and events.
            /// </summary>
            private readonly BingMapControl mapControl;

            /*
             * SilverlightReadyCallback
             *
             * This is called from javascript when the Silverlight control is initialized and ready for use.
             * It causes the OnReady event to fire.
             */

            public void SilverlightReadyCallback() {
                // Any exception, including a MapControlException from sending the id or token, is
                // shown in a message box; if it happens before the flag is set, the control stays
                // uninitialized.
                try {
                    // If the mapLoadTimer timed out before Silverlight gave us a ready signal,
                    // the map is not marked as initialized.
                    if (!mapControl.IsReadyTimedOut) {
                        // Stopping the timer here means a slow page that reports ready in time is
                        // never marked timed out.
                        mapControl.mapLoadTimer.Stop();

                        // Exactly one credential is sent: the application id when present,
                        // otherwise the security token, which may itself be null or empty.
                        if (!String.IsNullOrEmpty(mapControl.applicationId))
                            mapControl.SetApplicationId(mapControl.applicationId);
                        else
                            mapControl.SetSecurityToken(mapControl.securityToken);

                        // Set only after the credential call succeeds, so the Set wrappers above
                        // run without the readiness check.
                        mapControl.IsReadyInitialized = true;

                        if (mapControl.OnReady != null) {
                            var args = new OnReadyEventArgs();
                            // The sender here is the callback object, not the map control, unlike
                            // the Fire callbacks below.
                            mapControl.OnReady(this, args);
                        }
                    }
                }
                catch (Exception ex) {
                    var errorMessage = string.Format(
                        "An error occurred while initializing the map control:{0}{0}Type:  {1}{0}Message:  {2}",
                        Environment.NewLine, ex.GetType(), ex.Message);
                    DisplayErrorMessageCallback(errorMessage);
                }
            }
            /// <summary>
            ///     This is called from javascript when the map image changes.  It causes the MapImageChanged event to fire.
            /// </summary>
            public void MapImageChangedCallback() {
                // Raises MapImageChanged with the callback object as sender.
                if (mapControl.MapImageChanged != null) {
                    var args = new EventArgs();
                    mapControl.MapImageChanged(this, args);
                }
            }

            /// <summary>
            ///     This method is called by javascript to get the elevations for a list of locations.
            /// </summary>
            /// <param name="serializedLocationListXml"></param>
            public string GetAltitudesCallback(string serializedLocationListXml) {
                // Deserialization happens outside the try block, so malformed XML propagates to
                // the page's script call instead of showing a message box.
                SerializableLocationList locationList =
                    GenericXmlSerializer<SerializableLocationList>.Deserialize(serializedLocationListXml);
                List<SerializableLocation> locations = locationList.Locations;

                // Input is disabled before the lookup and re-enabled in the finally block, so the
                // two events are always paired.
                mapControl.FireOnUserInputDisabled();
                try {
                    // Runs on a worker thread and writes altitudes into the deserialized locations
                    // in place, matched by index.
                    MethodInvoker invoker = delegate {
                            var latLongs = new List<LatLong>(locations.Count);

                            foreach (SerializableLocation location in locations) {
                                double lat = location.Latitude;
                                double lon = location.Longitude;
                                var latLong = new LatLong(lat, lon);
                                latLongs.Add(latLong);
                            }

                            int[] altitudes = mapControl.elevationService.GetElevations(latLongs, mapControl.applicationId);

                            // If the service returns fewer altitudes than locations, the remaining
                            // locations keep their deserialized values.
                            for (int i = 0; i < altitudes.Length; i++) {
                                SerializableLocation location = locations[i];
                                location.Altitude = altitudes[i];
                            }
                    };
                    IAsyncResult asyncResult = invoker.BeginInvoke(null, null);
                    // Polls every 100 ms and pumps messages, so the UI stays responsive while the
                    // script call waits; other events and callbacks can run during this wait.
                    while (!asyncResult.IsCompleted) {
                        Thread.Sleep(100);
                        System.Windows.Forms.Application.DoEvents();
                    }
                    // EndInvoke rethrows any exception from the worker, which the catch block
                    // turns into an error message box.
                    invoker.EndInvoke(asyncResult);
                }
                catch (Exception ex) {
                    var errorMessage = string.Format(
                        "An error occurred while obtaining elevation data:{0}{0}{1}",
                        Environment.NewLine, ex.Message);
                    DisplayErrorMessageCallback(errorMessage);
                }
                finally {
                    mapControl.FireOnUserInputEnabled();
                }

                // The list is serialized after any failure too, so the page receives whatever
                // altitudes were set.
                String resultXml = GenericXmlSerializer<SerializableLocationList>.Serialize(locationList);
                return resultXml;
            }

            /// <summary>
            ///     This is called from javascript when the map needs to alert the user to an error.  It causes a message box to
            ///     appear.
            /// </summary>
            /// <param name="message"></param>
            public void DisplayErrorMessageCallback(string message) {
                // Shows a modal box owned by the control's parent form; the script call returns
                // only after the user dismisses it.
                DisplayMessageHelper(message, "Error", MessageBoxIcon.Error);
            }

            /// <summary>
            ///     This is called from javascript when the map needs to notify the user of something.  It causes a message box to
            ///     appear.
            /// </summary>
            /// <param name="message"></param>
            public void DisplayNoticeMessageCallback(string message) {
                // Same modal behavior as DisplayErrorMessageCallback, with an information icon.
                DisplayMessageHelper(message, "Notice", MessageBoxIcon.Information);
            }

            /// <summary>
            ///     Displays a message as a message box to the application user.
            /// </summary>
            /// <param name="message"></param>
            /// <param name="caption"></param>
            /// <param name="icon"></param>
            private void DisplayMessageHelper(string message, string caption, MessageBoxIcon icon) {
                // Uses the parent form as owner so the box stays above the application window.
                Form parentForm = mapControl.ParentForm;
                MessageBox.Show(parentForm, message, caption, MessageBoxButtons.OK, icon);
            }

            /// <summary>
            ///     This is called from javascript to indicate that the UI's undo status might have changed.
            /// </summary>
            public void FireOnUndoDataAvailable() {
                // Raises OnUndoDataAvailable with the map control as sender.
                if (mapControl.OnUndoDataAvailable != null) {
                    var args = new EventArgs();
                    mapControl.OnUndoDataAvailable(mapControl, args);
                }
            }

            /// <summary>
            ///     Fires the ZoomChanged event.
            /// </summary>
            public void FireZoomChanged(double zoom) {
                // The page's zoom value is passed through unchanged in ZoomChangedEventArgs.
                if (mapControl.ZoomChanged != null) {
                    var args = new ZoomChangedEventArgs(zoom);
                    mapControl.ZoomChanged(mapControl, args);
                }
            }

            /// <summary>
            ///     This is called from javascript to indicate that the map has failed to load.
            /// </summary>
            public void FireOnLoadingError(string errorMessage) {
                // Raises OnLoadingError with the page's message; readiness state and the load
                // timer are left unchanged.
                if (mapControl.OnLoadingError != null) {
                    var args = new OnLoadingErrorEventArgs(errorMessage);
                    mapControl.OnLoadingError(mapControl, args);
                }
            }

            /// <summary>
            /// Created by Initialize for one control; it holds that control for its whole lifetime.
            /// </summary>
            public JavascriptCallbackObject(BingMapControl mapControl) {
                this.mapControl = mapControl;
            }
        }
    }
}
