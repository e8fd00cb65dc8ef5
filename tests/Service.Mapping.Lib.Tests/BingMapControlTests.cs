/*
 * These tests drive a BingMapControl with no page that signals ready, one test at a time, since
 * the assembly turns off test parallelization. Map calls made before the map is ready must throw
 * MapControlException. When MapSize is larger than the control, the scroll bars must appear and
 * move the map exactly to its edges, and they must hide again when it fits. A load that never
 * signals ready must end in a timeout error that a late ready callback cannot undo.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Service.Mapping.Lib.Serialization;
using Service.Mapping.Lib.Util;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Service.Mapping.Lib.Tests
{
    public class BingMapControlTests
    {
        [Fact]
        public void MapCallsBeforeTheMapIsReadyThrow()
        {
            using (var control = new BingMapControl())
            {
                // Initialize is never called here, so each of these reads and writes is expected
                // to throw instead of doing nothing.
                Assert.Throws<MapControlException>(() => control.SaveMap());
                Assert.Throws<MapControlException>(() => control.GetLocationData());
                Assert.Throws<MapControlException>(() => control.CreateLabel(AddressType.Subject, 0, "form", -121, 47,
                                                                             "title", "line1", "line2", "$1", "123", null));
                Assert.Throws<MapControlException>(() => control.ZoomIn());
                Assert.Throws<MapControlException>(() => control.SetMapMode(SerializableMapMode.Aerial));
                Assert.Throws<MapControlException>(() => control.CreateImage());
            }
        }

        [Fact]
        public void MapLargerThanTheControlScrolls()
        {
            using (var form = new Form { ClientSize = new Size(600, 600) })
            {
                var control = new BingMapControl();
                int mapSizeChanges = 0;
                control.MapSizeChanged += (sender, e) => mapSizeChanges++;
                form.Controls.Add(control);
                // Showing the form gives the control a window, and the Application.DoEvents calls
                // below let pending messages run before each check.
                form.Show();

                control.MapSize = new Size(800, 1000);
                control.Size = new Size(400, 300);
                Application.DoEvents();
                // Only the MapSize assignment counts: one MapSizeChanged event is expected for it,
                // and none for the later Size change.
                Assert.Equal(1, mapSizeChanges);
                Assert.True(control.Controls.Find("hScrollBarPanel", true)[0].Visible);
                Assert.True(control.Controls.Find("vScrollBarPanel", true)[0].Visible);

                Control container = control.Controls.Find("containerPanel", true)[0];
                var vScrollBar = (VScrollBar)control.Controls.Find("vScrollBar", true)[0];
                // Maximum - LargeChange + 1 is the furthest a WinForms scroll bar can be moved by
                // the user. At that end the map's bottom edge must meet the container's, so
                // ScrollPosition.Y equals container.Height - 1000, a negative value.
                vScrollBar.Value = vScrollBar.Maximum - vScrollBar.LargeChange + 1;
                Assert.Equal(container.Height, control.ScrollPosition.Y + control.MapSize.Height);
                var hScrollBar = (HScrollBar)control.Controls.Find("hScrollBar", true)[0];
                hScrollBar.Value = hScrollBar.Maximum - hScrollBar.LargeChange + 1;
                Assert.Equal(container.Width, control.ScrollPosition.X + control.MapSize.Width);

                // A resize keeps the horizontal bar at its end, against its own range.
                hScrollBar.Maximum = 200;
                hScrollBar.Value = hScrollBar.Maximum - hScrollBar.LargeChange + 1;
                // The value was set one above Maximum - LargeChange. With Maximum 200 and
                // LargeChange L, the resize must move it from 201 - L down to 200 - L.
                control.Size = new Size(401, 300);
                Application.DoEvents();
                Assert.Equal(hScrollBar.Maximum - hScrollBar.LargeChange, hScrollBar.Value);

                // A 200 by 200 map fits inside 400 by 301, so both bar panels hide and the scroll
                // offset goes back to the origin.
                control.MapSize = new Size(200, 200);
                control.Size = new Size(400, 301);
                Application.DoEvents();
                Assert.False(control.Controls.Find("hScrollBarPanel", true)[0].Visible);
                Assert.False(control.Controls.Find("vScrollBarPanel", true)[0].Visible);
                Assert.Equal(Point.Empty, control.ScrollPosition);
            }
        }

        [Fact]
        public void LoadThatNeverSignalsReadyTimesOut()
        {
            using (var control = new BingMapControl())
            {
                OnReadyEventArgs ready = null;
                control.OnReady += (sender, e) => ready = e;
                // No page signals ready here: Mono's WebBrowser has no engine.
                control.Initialize("about:blank", "key", null, null);

                var clock = Stopwatch.StartNew();
                // Messages are pumped for up to 70 seconds, so the control's own ready timeout has
                // to fire within that time. If it does not, ready stays null and the next line
                // throws.
                while (ready == null && clock.Elapsed < TimeSpan.FromSeconds(70))
                {
                    Thread.Sleep(50);
                    Application.DoEvents();
                }
                Assert.Equal("The application timed out while waiting for the map to load.", ready.ErrorMessage);
                Assert.True(control.IsReadyTimedOut);

                // A ready signal that arrives after the timeout must leave IsReadyInitialized
                // false.
                new BingMapControl.JavascriptCallbackObject(control).SilverlightReadyCallback();
                Assert.False(control.IsReadyInitialized);
            }
        }
    }
}
