/*
 * xUnit tests that drive BatteryPlot's dock the way the host does. Each test gets a new plugin
 * whose UI is shown in a new form, then connects a simulated vehicle through MainView and steps
 * the dock by hand. MainView keeps its connection, events and colour mode in static state, which
 * every test shares, so parallel runs are switched off for the assembly. Dispose disconnects any
 * vehicle a test left connected.
 */
using DarkUI.Docking;
using gdGCS;
using gdGCS.GDMavlink;
using OxyPlot.Series;
using OxyPlot.WindowsForms;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BatteryPlotPlugin.Tests
{
    // The dock as the host runs it: BatteryPlot.Run(), shown in a window, a simulated vehicle connected through MainView.
    public class BatteryPlotDockTests : IDisposable
    {
        private readonly BatteryPlot plugin = new BatteryPlot();
        private readonly Form form = new Form();
        private MavInterface vehicle;

        public BatteryPlotDockTests()
        {
            plugin.Run();
            form.Controls.Add(plugin.pluginUI);
            form.Show();
        }

        public void Dispose()
        {
            // Skipping this would leave MainView connected to this test's vehicle when the next
            // test starts.
            if (vehicle != null && vehicle.IsConnected)
            {
                MainView.Disconnect();
            }
            form.Dispose();
        }

        private BatteryPlotDock Dock { get { return (BatteryPlotDock)plugin.pluginUI; } }
        private PlotView View { get { return Dock.Controls.OfType<PlotView>().Single(); } }

        private AreaSeries Series(string title)
        {
            return View.Model.Series.OfType<AreaSeries>().Single(s => s.Title == title);
        }

        private void Tick()
        {
            // The dock's private timer handler is called through reflection, so every tick happens
            // exactly when the test asks. If the handler is renamed, GetMethod returns null and
            // Invoke throws.
            typeof(BatteryPlotDock).GetMethod("timer1_Tick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Dock, new object[] { null, EventArgs.Empty });
        }

        private void Connect(float volts, float amps, int consumed, Dictionary<string, double> parameters = null)
        {
            // With no parameters, the vehicle answers no parameter request, so the dock keeps its
            // default battery settings.
            vehicle = new MavInterface(parameters ?? new Dictionary<string, double>());
            vehicle.CurrentState.VehicleBateryVoltage = volts;
            vehicle.CurrentState.VehicleBatteryCurrent = amps;
            vehicle.CurrentState.VehicleBatteryConsumed = consumed;
            MainView.Connect(vehicle);
        }

        [Fact]
        public void RunCreatesTheBottomDockWithBothSeries()
        {
            Assert.Equal("BatteryPlotPlugin", Dock.SerializationKey);
            Assert.Equal(DarkDockArea.Bottom, Dock.DefaultDockArea);
            Assert.Equal(new[] { "Expected voltage (V)", "Battery voltage (V)" }, View.Model.Series.Select(s => s.Title));
        }

        [Fact]
        public void TickPlotsMeasuredAndExpectedVoltageWithDefaultsWhenTheVehicleHasNoBatteryParameters()
        {
            // This tick comes before any vehicle is connected, and the single point asserted below
            // shows that it adds nothing.
            Tick();
            Connect(33.3f, 10, 0);
            Tick();

            Assert.Equal(33.3, Series("Battery voltage (V)").Points.Single().Y, 4);
            // With the defaults, 33.60 at 0 A less 10 A × 0.03 gives 33.30, and the axis spans 8
            // cells × 2.8 to 8 × 4.3, which is 22.4 to 34.4 V.
            Assert.Equal(33.60 - 10 * 0.03, Series("Expected voltage (V)").Points.Single().Y, 4);
            Assert.Equal(8 * 2.8, View.Model.DefaultYAxis.Minimum, 6);
            Assert.Equal(8 * 4.3, View.Model.DefaultYAxis.Maximum, 6);

            // This adds 1805 more ticks, 1806 readings in all, yet each series keeps 1800 points.
            for (int i = 0; i < 1805; i++)
            {
                Tick();
            }
            Assert.Equal(1800, Series("Battery voltage (V)").Points.Count);
            Assert.Equal(1800, Series("Expected voltage (V)").Points.Count);
            Assert.False(Dock.IsBatteryWrong);
        }

        [Fact]
        public void ConnectingAVehicleAtRestEstimatesTheCapacityAlreadyUsed()
        {
            Tick();
            // 30.24 V at 0 A is 3.78 V per cell over the default 8 cells.
            Connect(30.24f, 0, 0);
            Tick();

            Assert.Equal(8000, Dock.ref_cap);
        }

        [Fact]
        public void BatteryParametersFollowTheVehicleUntilDisconnect()
        {
            // With 6 cells the axis spans 16.8 to 25.8 V. ref_cap comes out at half of
            // BAT1_CAPACITY here, 5000 from 10000, and then 2500 from 5000.
            Connect(30.24f, 0, 0, new Dictionary<string, double> { { "BAT1_N_CELLS", 6 }, { "BAT1_CAPACITY", 10000 } });
            Tick();

            Assert.Equal(6 * 2.8, View.Model.DefaultYAxis.Minimum, 6);
            Assert.Equal(6 * 4.3, View.Model.DefaultYAxis.Maximum, 6);
            Assert.Equal(5000, Dock.ref_cap);

            vehicle.SetParam("BAT1_CAPACITY", 5000);
            Assert.Equal(2500, Dock.ref_cap);

            MainView.Disconnect();
            // This change arrives after Disconnect, and ref_cap staying at 2500 shows that the
            // dock no longer follows the vehicle's parameters.
            vehicle.SetParam("BAT1_CAPACITY", 2500);
            Assert.Equal(2500, Dock.ref_cap);
        }

        [Fact]
        public void ACurveFileWithAHeaderRowAndABlankLineStillLoads()
        {
            string file = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "batt_data", "batt_4S8000.csv");
            // The file holds a header row, a blank line and three data rows. The asserted 16.70 is
            // 16.8 from the first data row less 2 A times the 0.05 of the last row.
            System.IO.File.WriteAllText(file, "mAh;V\n\n0;16.8\n8000;12.0\n-1;0.05\n");
            try
            {
                Connect(16.8f, 2, 0, new Dictionary<string, double> { { "BAT1_N_CELLS", 4 }, { "BAT1_CAPACITY", 8000 } });
                Tick();
                Assert.Equal(16.8 - 2 * 0.05, Series("Expected voltage (V)").Points.Single().Y, 4);
            }
            finally
            {
                // The file is deleted even when an assertion fails, so later tests don't load this
                // curve.
                System.IO.File.Delete(file);
            }
        }

        [Fact]
        public void LowVoltageSetsTheAlertAndDrawsIt()
        {
            // 26 V over the default 8 cells is 3.25 V per cell.
            Connect(26f, 0, 0);
            Tick();

            Assert.True(Dock.IsBatteryWrong);
            using (var bitmap = new Bitmap(View.Width, View.Height))
            {
                // DrawToBitmap paints the view through its OnPaint, so this scan finds any pixel
                // that the plot drew in pure red.
                View.DrawToBitmap(bitmap, new Rectangle(0, 0, View.Width, View.Height));
                bool red = false;
                for (int x = 0; x < bitmap.Width && !red; x++)
                {
                    for (int y = 0; y < bitmap.Height && !red; y++)
                    {
                        red = bitmap.GetPixel(x, y).ToArgb() == Color.Red.ToArgb();
                    }
                }
                Assert.True(red);
            }
        }

        [Fact]
        public void ColourModeRecoloursThePlot()
        {
            // isDayMode starts true, so this first switch turns night mode on. The second switch
            // puts day mode back, so later tests see day mode.
            MainView.SwitchColorMode();
            Assert.Equal(OxyPlot.OxyColor.FromRgb(50, 50, 50), View.Model.TextColor);

            MainView.SwitchColorMode();
            Assert.Equal(OxyPlot.OxyColor.FromRgb(180, 180, 180), View.Model.TextColor);
        }

        [Fact]
        public void ClosingReleasesThePlotAndReconnectingClearsIt()
        {
            // Close removes the dock from the form, and the plot view is left with no model until
            // the dock is shown again.
            Dock.Close();
            Assert.Null(View.Model);

            form.Controls.Add(Dock);
            Dock.Visible = true;
            Assert.Equal(2, View.Model.Series.Count);

            Connect(33.6f, 0, 0);
            Tick();
            Tick();
            Assert.Equal(2, Series("Battery voltage (V)").Points.Count);

            // A tick while disconnected, then reconnecting, leaves one point, so the series are
            // cleared between connections.
            MainView.Disconnect();
            Tick();
            MainView.Connect(vehicle);
            Tick();
            Assert.Single(Series("Battery voltage (V)").Points);
        }
    }
}
