/*
 * Plots measured battery voltage beside a voltage predicted from a discharge curve, and raises an
 * on-screen alert when the two drift apart or the pack runs low. The curve comes from a CSV chosen
 * by cell count and capacity, which arrive as autopilot parameters or default to 8 cells and
 * 16000. A two-second timer calls UpdateData, which appends a sample to each series, trims them
 * and runs CheckBatteryVoltageLow to set IsBatteryWrong for the Paint handler. The plot exists
 * only between the Load handler and WindowClosed, and ticks add no points until the series exist
 * and the window is docked.
 */
using DarkUI.Docking;
using GDPlugin;
using gdGCS;
using gdGCS.GDMavlink;
using Utilities;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace BatteryPlotPlugin
{

    public partial class BatteryPlotDock : DarkToolWindow
    {
        /// <summary>
        /// Both series are created in the Load handler and stay null before it; UpdateData checks
        /// only PlotExpVoltage, so the two must be created together.
        /// </summary>
        private AreaSeries PlotVoltage;
        private AreaSeries PlotExpVoltage;

        /// <summary>
        /// Set to null in WindowClosed and rebuilt when the window is shown again, so the methods
        /// that read it check for null first.
        /// </summary>
        private PlotModel Plot; // POCO model
        /// <summary>
        /// Zero means not yet known, and ReadCSV loads nothing until both this and the capacity are
        /// non-zero.
        /// </summary>
        private int _batteryCells = 0;
        private int _batteryCapacity = 0;
        

        /// <summary>
        /// Maps a consumed-capacity key to the open-circuit voltage at that point, kept sorted so
        /// that adjacent keys bracket a reading.
        /// </summary>
        private SortedDictionary<int, float> _batCurve = new SortedDictionary<int, float>();

        /// <summary>
        /// Added to the autopilot's consumed figure so that a pack which starts partly discharged
        /// is looked up further along the curve.
        /// </summary>
        public int ref_cap = 0;
        /// <summary>
        /// Filled from the CSV row with key -1 and used to turn open-circuit voltage into loaded
        /// voltage and back.
        /// </summary>
        private float _batteryInternalResitanceOhm;

        /// <summary>
        /// An average of expected minus measured voltage above this many volts counts as a fault,
        /// which must then last BATT_FAIL_TIME_LIMIT seconds before it is flagged.
        /// </summary>
        const float BATT_FAIL_TRESHOLD = 0.8f;
        const int BATT_FAIL_TIME_LIMIT = 10;
        const int BATT_FAIL_PROBES_MAX = 50;

        /// <summary>
        /// Sampling every two seconds with 1800 points keeps one hour of history per series.
        /// </summary>
        const int PLOT_UPDATE_INTERVAL_S = 2;
        const int PLOT_VALUES_LIMIT = 1800;

        /// <summary>
        /// Read by the Paint handler to decide whether to draw the alert.
        /// </summary>
        public bool IsBatteryWrong = false;
        /// <summary>
        /// Time of the last passing check; until one happens it stays DateTime.MinValue, so a first
        /// failing check flags at once.
        /// </summary>
        private DateTime battFaillTimeStart;
        DateTime timeStart = DateTime.MinValue;
        /// <summary>
        /// Set when a tick finds no usable connection or plot, so that the next valid sample
        /// restarts the recording through PlotInit.
        /// </summary>
        private bool _clearPlotOnReconnect = true;

        private bool IsOnDock
        {
            // Ticks do nothing until the window is hosted, since Parent stays null before docking.
            get { return this.Parent != null; }
        }



        /// <summary>
        /// Builds the file name from both settings, for example 8 cells and 16000 give
        /// batt_8S16000.csv; nothing happens while either one is zero.
        /// </summary>
        private void ReadCSV(ref SortedDictionary<int, float> batCurve)
        {
            if (_batteryCapacity != 0 && _batteryCells != 0)
            {
                ReadCSV(String.Format("batt_{0}S{1}.csv", _batteryCells, _batteryCapacity), ref batCurve);
            }
        }

        private void ReadCSV(string fileName, ref SortedDictionary<int, float> batCurve)
        {
            string filepath;

            // The search goes to the user plugins folder, then a Plugins path relative to the
            // working directory, then batt_data under the working directory, and the first
            // existing file wins.
            filepath = System.IO.Path.Combine(Settings.GetUserPluginsDirectory(), "batt_data", fileName);
            if (!System.IO.File.Exists(filepath))
            {
                filepath = String.Format(@"Plugins\batt_data\{0}", fileName);
            }

            if (!System.IO.File.Exists(filepath))
            {
                filepath = System.IO.Path.Combine(System.Environment.CurrentDirectory, "batt_data", fileName);
            }

            if (System.IO.File.Exists(filepath))
            {
                // The curve is cleared only once a file is found, so a missing file keeps the
                // previous curve for the rescale below.
                batCurve.Clear();
                // Each row is key;voltage, and lines without a separator are dropped here.
                foreach (string[] consumedToVolt in System.IO.File.ReadLines(filepath).Select(a => a.Split(';')).Where(a => a.Length > 1))
                {
                    // Quotes become spaces and decimal commas become dots, so quoted or
                    // comma-decimal values still parse under the invariant culture.
                    string value = consumedToVolt[1].Replace('\"', ' ');
                    value = value.Replace(',', '.');
                    int key;
                    if (!int.TryParse(consumedToVolt[0], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out key))
                    {
                        continue; // blank line or header row
                    }
                    // Key -1 is reserved for the internal resistance in ohms and is not a curve
                    // point.
                    if (key == -1)
                    {
                        _batteryInternalResitanceOhm = float.Parse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        // A repeated key or an unparsable voltage makes Add or Parse throw, and
                        // that row is skipped.
                        try
                        {
                            batCurve.Add(
                                key, 
                                float.Parse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture));
                        }
                        catch { }
                    }
                }
            }
            else if (batCurve.Count > 0)
            {
                // With no file for the new capacity, the existing curve is stretched so its last
                // key equals the capacity: last key 16000 and capacity 22000 give a ratio of
                // 1.375, moving key 8000 to 11000 while the voltages stay unchanged.
                float ratio = (float)_batteryCapacity / batCurve.Last().Key;
                SortedDictionary<int, float> newBatCurve = new SortedDictionary<int, float>();
                for (int i = 0; i < batCurve.Count; i++)
                {
                    int key = (int)(batCurve.ElementAt(i).Key * ratio);
                    float value = batCurve.ElementAt(i).Value;
                    newBatCurve.Add(key, value);
                }
                batCurve.Clear();
                // Assigning through the ref parameter replaces the caller's dictionary with the
                // rescaled one.
                batCurve = newBatCurve;
            }
        }

        /// <summary>
        /// Loaded voltage is the open-circuit voltage minus the drop across the internal
        /// resistance, for example 33.0 V - 10 A * 0.05 ohm = 32.5 V.
        /// </summary>
        private float GetVoltageLoad(float U0_a, float I)
        {
            return U0_a - I * _batteryInternalResitanceOhm;
        }
        public void SetBatteryCells(int bat_n_cells)
        {
            // The curve is reloaded only on a change, so repeated parameter reports cost no file
            // reads.
            if (_batteryCells != bat_n_cells)
            {
                _batteryCells = bat_n_cells;
                ReadCSV(ref _batCurve);
            }
        }
        /// <summary>
        /// Estimates where the pack sits on the curve now by undoing the load drop on the measured
        /// voltage, then taking the largest key whose voltage is still at or above that value.
        /// </summary>
        public void UpdateReferenceConsumedCapacity(SortedDictionary<int, float> batCurve, float batteryInternalResitanceOhm)
        {
            double currentBatteryVoltage = MainView.MavConnection.CurrentState.VehicleBateryVoltage;
            double currentBatteryCurrent = MainView.MavConnection.CurrentState.VehicleBatteryCurrent;
            // For the curve {0: 33.6, 1000: 33.0, 2000: 32.4}, 32.5 V at 10 A with 0.05 ohm gives
            // 33.0 V open-circuit; keys 0 and 1000 qualify and 1000 is chosen.
            double openCircuitVoltage = currentBatteryVoltage + currentBatteryCurrent * batteryInternalResitanceOhm;
            
            int ref_capacity = batCurve
                .Where(kv => kv.Value >= openCircuitVoltage)
                .OrderByDescending(kv => kv.Key)
                .Select(kv => kv.Key)
                .FirstOrDefault();

            // Subtracting what the autopilot already reports as consumed keeps the later sum at
            // the curve position, for example 1000 - 200 = 800; with no qualifying key,
            // FirstOrDefault yields 0 and the result is clamped at 0.
            ref_cap = Math.Max(0, ref_capacity - MainView.MavConnection.CurrentState.VehicleBatteryConsumed);
        }
        public void SetBatteryCapacity(int capacity)
        {
            if (_batteryCapacity != capacity)
            {
                // Capacity selects the file and the stretch ratio, so the curve is rebuilt first
                // and the reference offset second.
                _batteryCapacity = capacity;
                ReadCSV(ref _batCurve);
                if (MainView.MavConnection != null)
                {
                    UpdateReferenceConsumedCapacity(_batCurve, _batteryInternalResitanceOhm);
                }
            }
        }


        /// <summary>
        /// PlotInit runs before the Load handler has created the series, so it only reads
        /// parameters and starts the timer; 16000 and 8 are then applied through the setters,
        /// overriding any value it read, and the file loads once both are non-zero.
        /// </summary>
        public BatteryPlotDock()
        {
            InitializeComponent();
            HookEvents();
            PlotInit();
            SetBatteryCapacity(16000);
            SetBatteryCells(8);
        }

        /// <summary>
        /// Applies one colour to the text, the border, the legend and the tick lines of the first
        /// two axes, relying on the Load handler having added a legend.
        /// </summary>
        private void ToggleColors(OxyColor color)
        {
            if (Plot != null) 
            {
                Plot.TextColor = color;
                Plot.PlotAreaBorderColor = color;
                Plot.Legends.First().LegendTextColor = color;

                if (Plot.Axes.Count > 0)
                {
                    Plot.Axes[0].TicklineColor = color;
                }
                if (Plot.Axes.Count > 1)
                {
                    Plot.Axes[1].TicklineColor = color;
                }
            }
        }


        /// <summary>
        /// Prefers the BAT1_ parameter over the BAT_ one for both capacity and cell count; when
        /// neither is in the parameter list, it requests both, and values that later arrive as
        /// received parameters are applied by MavInterface_OnParameterRead.
        /// </summary>
        private void ReadBatteryPlotParams()
        {
            if (MainView.MavConnection != null)
            {
                bool isBatParamSuccessfull = false;
                int numberOfAttempts = 5;

                try
                {
                    if (MainView.MavConnection.ParamList[MainView.GetInstance().anyPx4.GetParamName("BAT1_CAPACITY", false)] != null)
                    {
                        SetBatteryCapacity((int)MainView.MavConnection.ParamList[MainView.GetInstance().anyPx4.GetParamName("BAT1_CAPACITY", false)].GetValue());
                        isBatParamSuccessfull = true;
                    }
                    else if (MainView.MavConnection.ParamList[MainView.GetInstance().anyPx4.GetParamName("BAT_CAPACITY", false)] != null)
                    {
                        SetBatteryCapacity((int)MainView.MavConnection.ParamList[MainView.GetInstance().anyPx4.GetParamName("BAT_CAPACITY", false)].GetValue());
                        isBatParamSuccessfull = true;
                    }
                    else if (
                        MainView.MavConnection.IsConnected
                        && MainView.MavConnection.ParamList.Count() > 0 
                        && !isBatParamSuccessfull
                        )
                    {
                        // Capacity is requested only on a live link with a loaded parameter list,
                        // while the cell-count request below has no such condition.
                        MainView.MavConnection.GetParam("BAT_CAPACITY", 0, 1500);
                        MainView.MavConnection.GetParam("BAT1_CAPACITY", 0, 1500);
                    }
                }
                catch (Exception e)
                {
                    MainView.log.Error("Dockbatteryplot parameter BAT_CAPACITY is failed", e);
                }

                if (MainView.MavConnection.IsConnected && MainView.MavConnection.ParamList.Count() > 0)
                {
                    if (--numberOfAttempts <= 0)
                    {
                        SetBatteryCapacity(16000); // Set default 16Ah
                    }
                }

                numberOfAttempts = 5;

                try
                {
                    if (MainView.MavConnection.ParamList[MainView.GetInstance().anyPx4.GetParamName("BAT1_N_CELLS", false)] != null)
                    {
                        SetBatteryCells((int)MainView.MavConnection.ParamList[MainView.GetInstance().anyPx4.GetParamName("BAT1_N_CELLS", false)].GetValue());
                    }
                    else if (MainView.MavConnection.ParamList[MainView.GetInstance().anyPx4.GetParamName("BAT_N_CELLS", false)] != null)
                    {
                        SetBatteryCells((int)MainView.MavConnection.ParamList[MainView.GetInstance().anyPx4.GetParamName("BAT_N_CELLS", false)].GetValue());
                    }
                    else
                    {
                        MainView.MavConnection.GetParam("BAT_N_CELLS", 0, 1500);
                        MainView.MavConnection.GetParam("BAT1_N_CELLS", 0, 1500);
                    }
                }
                catch (Exception e)
                {
                    MainView.log.Error("Dockbatteryplot parameter BAT_N_CELLS is failed", e);
                }

                if (--numberOfAttempts <= 0)
                {
                    SetBatteryCells(8); // 8 cells
                }

            }
        }

        private void HookEvents()
        {
            // The parameter handlers attach to the connection that is current at connect time and
            // detach at disconnect, so parameter updates follow the active link.
            MainView.Connected += (cs, ce) =>
            {
                if (MainView.MavConnection != null)
                {
                    MainView.MavConnection.OnParameterReceived += MavInterface_OnParameterRead;
                    MainView.MavConnection.OnParameterSet += MavInterface_OnParameterSet;

                }
            };

            MainView.Disconnected += (cs, ce) =>
            {
                if (MainView.MavConnection != null)
                {
                    MainView.MavConnection.OnParameterReceived -= MavInterface_OnParameterRead;
                    MainView.MavConnection.OnParameterSet -= MavInterface_OnParameterSet;
                }

            };

            MainView.ColorModeSwitched += MainView_ColorModeSwitched;

            
            this.LivePlotOxy.Paint += LivePlotOxy_Paint;
        }

        /// <summary>
        /// Night mode gets dark grey text and borders, day mode light grey.
        /// </summary>
        private void MainView_ColorModeSwitched(object sender, EventArgs e)
        {
            if (MainView.isDayMode==false) 
            { 
                ToggleColors(OxyColor.FromRgb(50, 50, 50)); return; 
            }
            ToggleColors(OxyColor.FromRgb(180, 180, 180));
        }


        /// <summary>
        /// Only capacity writes are handled here, while cell-count changes arrive through the read
        /// handler.
        /// </summary>
        private void MavInterface_OnParameterSet(object sender, MAVLinkParam parameter)
        {
            switch (parameter.Name)
            {
                case "BAT_CAPACITY":
                case "BAT1_CAPACITY":
                    SetBatteryCapacity((int)parameter.Value);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Both names of each setting map to one setter, so whichever value arrives last takes
        /// effect.
        /// </summary>
        private void MavInterface_OnParameterRead(object sender, MAVLinkParam parameter)
        {
            switch (parameter.Name)
            {
                case "BAT_CAPACITY":
                case "BAT1_CAPACITY":
                    SetBatteryCapacity((int)parameter.Value);
                    break;
                case "BAT_N_CELLS":
                case "BAT1_N_CELLS":
                    SetBatteryCells((int)parameter.Value);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Restarts a recording: the timer stops while the points are cleared, the parameters and
        /// curve are reloaded and ref_cap is recomputed, then the time origin is reset so x starts
        /// again at 0.
        /// </summary>
        private void PlotInit()
        {
            timer1.Enabled = false;

            if (PlotExpVoltage!= null) { PlotExpVoltage.Points.Clear(); }
            if (PlotVoltage != null) { PlotVoltage.Points.Clear(); }
            
            ReadBatteryPlotParams();
            ReadCSV(ref _batCurve);

            if (MainView.MavConnection != null) 
            {
                UpdateReferenceConsumedCapacity(_batCurve, _batteryInternalResitanceOhm);
            }

            timeStart = DateTime.Now;
            timer1.Interval = PLOT_UPDATE_INTERVAL_S * 1000;
            // Cleared before the timer restarts so that the next tick does not call PlotInit
            // again.
            _clearPlotOnReconnect = false;
            timer1.Enabled = true;
        }

        /// <summary>
        /// Any exception from a tick is swallowed, so the timer keeps running.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            try
            {
                if (IsOnDock)
                {
                    // Limits are set first so that the new point is drawn against the range for
                    // the current cell count.
                    SetPlotLimits();
                    UpdateData(_batCurve);
                }
            }
            catch (Exception){}  
        }

        private void LivePlotOxy_Paint(object sender, PaintEventArgs e)
        {
            if (IsBatteryWrong)
            {
                DrawAlertOverlay(e.Graphics, "Battery voltage is lower than expected");
            }
        }

        /// <summary>
        /// Centres a red message in the control, shrinking the font in half-point steps from 16
        /// until it fits within the clip width less 50 pixels, but not below 12, so there are at
        /// most eight steps.
        /// </summary>
        private void DrawAlertOverlay(Graphics g, string message)
        {
            float emSize = 16; 
            string fontFamily = "Arial";
            Font messageFont = new Font(fontFamily, emSize);
            Size textSize = TextRenderer.MeasureText(message, messageFont);

            float initX = ((this.Width * 0.5f) - (textSize.Width * 0.5f)) + 10;
            // Puts the text's bottom edge 10 pixels above the vertical centre; after any shrink,
            // the loop drops that 10-pixel lift.
            float initY = (this.Height * 0.5f) - textSize.Height - 10;

            while (textSize.Width > g.ClipBounds.Width - 50)
            {
                emSize = emSize - 0.5f;
                messageFont = new Font(fontFamily, emSize);
                textSize = TextRenderer.MeasureText(message, messageFont);
                initX = ((this.Width * 0.5f) - (textSize.Width * 0.5f)) + 10;
                initY = (this.Height * 0.5f) - textSize.Height;
                if (emSize <= 12)
                {
                    break;
                }
            }
            
            g.DrawString(
                message,
                messageFont,
                new SolidBrush(Color.Red),
                initX,
                initY);
        }

        /// <summary>
        /// The Y range is 2.8 to 4.3 V per cell, for example 22.4 to 34.4 V for 8 cells, and the
        /// absolute limits are set equal to it so the axis cannot extend beyond it.
        /// </summary>
        private void SetPlotLimits()
        {
            if (Plot == null || Plot.DefaultYAxis == null) { return; }

            // While no pack data is known, the parameters are read again on every tick.
            if (_batteryCells == 0 && _batteryCapacity == 0) {
                ReadBatteryPlotParams();
            }
            Plot.DefaultYAxis.Minimum = _batteryCells * 2.8;
            Plot.DefaultYAxis.AbsoluteMinimum = Plot.DefaultYAxis.Minimum;
            Plot.DefaultYAxis.Maximum = _batteryCells * 4.3;
            Plot.DefaultYAxis.AbsoluteMaximum = Plot.DefaultYAxis.Maximum;
            // Only zero cells gives zero for both limits, and a 10 to 40 V absolute range is used
            // instead.
            if (Plot.DefaultYAxis.AbsoluteMaximum == 0 && Plot.DefaultYAxis.AbsoluteMinimum == 0)
            {
                Plot.DefaultYAxis.AbsoluteMinimum = 10;
                Plot.DefaultYAxis.AbsoluteMaximum = 40;
            }
        }

        /// <summary>
        /// Appends one sample per tick: the measured voltage, and the expected loaded voltage
        /// looked up from the curve at the pack's estimated consumption.
        /// </summary>
        private void UpdateData(SortedDictionary<int, float> batCurve)
        {
            if (MainView.MavConnection != null && PlotExpVoltage!=null)
            {

                // Readings of 0 V or less, 64 V or more, or a dropped link add no point.
                if (MainView.MavConnection.CurrentState.VehicleBateryVoltage <= 0 ||
                    MainView.MavConnection.CurrentState.VehicleBateryVoltage >= 64 ||//expected max 16s
                    MainView.MavConnection.IsConnected == false)
                {
                    if (MainView.MavConnection.IsConnected == false)
                    {
                        _clearPlotOnReconnect = true; // request clearing charts on reconnect
                    }
                    return;
                }
                else
                {
                    // The first valid sample after a gap restarts the recording, which also covers
                    // the ticks that ran before the series existed.
                    if (_clearPlotOnReconnect)
                    {
                        PlotInit();
                    }
                }

                // x is whole seconds since the last PlotInit.
                int x = (int)(DateTime.Now - timeStart).TotalSeconds;

                // NaN leaves a gap in the expected line when there is no curve or no pair of keys
                // brackets the consumption.
                double yExpVolt = Double.NaN;
                if (batCurve.Count != 0) 
                {
                    // Negative autopilot readings are clamped to 0 before the reference offset is
                    // added.
                    int consumed = Math.Max(0, MainView.MavConnection.CurrentState.VehicleBatteryConsumed) + ref_cap;
                    float current = Math.Max(0, MainView.MavConnection.CurrentState.VehicleBatteryCurrent);

                    // Pairs each key with the next one and takes the first pair that brackets the
                    // consumption, using the voltage at the lower key without interpolation: keys
                    // 0, 1000 and 2000 with a consumption of 1500 give the value at 1000, and
                    // consumption past the last key finds no pair.
                    var pair = batCurve.Keys
                            .Zip(batCurve.Keys.Skip(1), (a, b) => new { A = a, B = b })
                            .Where(p => p.A <= consumed && p.B >= consumed)
                            .FirstOrDefault();
                    if (pair != null)
                    {
                        float U0 = batCurve[pair.A];
                        yExpVolt = GetVoltageLoad(U0, current);
                    }
                }
                PlotExpVoltage.Points.Add(new DataPoint(x, yExpVolt));

                PlotVoltage.Points.Add(new DataPoint(x, MainView.MavConnection.CurrentState.VehicleBateryVoltage));
                
                
                // Both series gain one point per tick and are trimmed alike to their newest 1800,
                // keeping their counts equal as CheckBatteryVoltageLow requires.
                if (PlotExpVoltage.Points.Count > PLOT_VALUES_LIMIT)
                {
                    PlotExpVoltage.Points.RemoveRange(0, PlotExpVoltage.Points.Count - PLOT_VALUES_LIMIT);
                }
                if (PlotVoltage.Points.Count > PLOT_VALUES_LIMIT)
                {
                    PlotVoltage.Points.RemoveRange(0, PlotVoltage.Points.Count - PLOT_VALUES_LIMIT);
                }

                CheckBatteryVoltageLow();

                // Redraws only while the window is shown, but points still accumulate while it is
                // hidden.
                if (this.Visible && Plot!=null) 
                { 
                    Plot.InvalidatePlot(true); 
                }

            }
            else
            {
                // With no connection or no series yet, a restart is requested for when data can be
                // drawn.
                _clearPlotOnReconnect = true; // request clearing charts on reconnect
            }
        }

        /// <summary>
        /// Sums expected minus measured voltage over the last 50 sample pairs where both have
        /// values and divides by a fixed 50, so 10 pairs each 2 V apart give 20 / 50 = 0.4 V. A
        /// fault is an average above 0.8 V or a last measured voltage under 3.5 V per cell, which
        /// is 28 V for 8 cells. IsBatteryWrong turns on once faults have lasted more than 10
        /// seconds past the last passing check, and clears on the next passing check.
        /// </summary>
        private float CheckBatteryVoltageLow()
        {
            // Unequal counts would pair points from different ticks by index, so no judgement is
            // made.
            if (PlotExpVoltage.Points.Count != PlotVoltage.Points.Count)
            {
                return float.NaN;
            }

            double deltaOfVoltages = 0;
            int max = PlotExpVoltage.Points.Count;
            int min = PlotExpVoltage.Points.Count - BATT_FAIL_PROBES_MAX;
            if (min < 0) { min = 0; }

            for (int i = min; i < max; i++)
            {
                double expectedVoltage = PlotExpVoltage.Points[i].Y;
                double measuredVoltage = PlotVoltage.Points[i].Y;

                if (!(Double.IsNaN(expectedVoltage) || Double.IsNaN(measuredVoltage)))
                {
                    deltaOfVoltages += expectedVoltage - measuredVoltage;
                }
            }
            deltaOfVoltages /= BATT_FAIL_PROBES_MAX;

            if (deltaOfVoltages > BATT_FAIL_TRESHOLD 
                || 
                PlotVoltage.Points.Last().Y < _batteryCells * 3.5 //3.5 volts is per cell minimum
                )
            {
                if (battFaillTimeStart.AddSeconds(BATT_FAIL_TIME_LIMIT) < DateTime.Now)
                {
                    IsBatteryWrong = true;
                }
            }
            else
            {
                battFaillTimeStart = DateTime.Now;
                IsBatteryWrong = false;
            }

            return (float)deltaOfVoltages;
        }


        /// <summary>
        /// Builds the model, axes, legend and both series, and is rerun from VisibleChanged after
        /// WindowClosed has discarded them; the initial 25 to 40 V range holds until the first
        /// tick's SetPlotLimits.
        /// </summary>
        private void BatteryPlotDock_Load(object sender, EventArgs e)
        {
            Plot = new PlotModel();
            Plot.Axes.Add(new LinearAxis { Position = AxisPosition.Bottom, IsZoomEnabled = false, IsPanEnabled = false });
            Plot.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Left,
                AbsoluteMaximum = 40,
                AbsoluteMinimum = 25,
                IsZoomEnabled = false,
                IsPanEnabled = false,
                MajorGridlineStyle = LineStyle.Dot,
                MajorGridlineColor = OxyColors.LightGray,
            });

            Plot.Legends.Add(new Legend { LegendTitle = "", LegendPosition = LegendPosition.LeftTop, LegendTextColor = OxyColors.Gray });

            PlotVoltage = new AreaSeries
            {
                StrokeThickness = 2,
                LineStyle = LineStyle.Solid,
                Color = OxyColors.Orange,
                Color2 = OxyColors.Transparent,
                Fill = OxyColors.Transparent,
                DataFieldX2 = "X",
                Title = "Battery voltage (V)",
                MarkerType = MarkerType.None,
            };
            PlotExpVoltage = new AreaSeries
            {
                StrokeThickness = 2,
                LineStyle = LineStyle.Solid,
                Color = OxyColors.Lime,
                Color2 = OxyColors.Transparent,
                Fill = OxyColors.Transparent,
                DataFieldX2 = "X",
                Title = "Expected voltage (V)",
                MarkerType = MarkerType.None,
            };
            // Placeholder 4 is the point's Y value in the tracker text.
            PlotVoltage.TrackerFormatString = "Battery voltage: {4:0.0} V";
            PlotExpVoltage.TrackerFormatString = "Expected voltage: {4:0.0} V";

            // Expected voltage is added first, so the measured line is drawn over it.
            Plot.Series.Add(PlotExpVoltage);
            Plot.Series.Add(PlotVoltage);

            LivePlotOxy.Model = Plot;

            ToggleColors(OxyColor.FromRgb(180, 180, 180));

            timer1.Enabled = true;
        }

        private void BatteryPlotDock_WindowClosed(object sender, EventArgs e)
        {
            // A null model lets VisibleChanged detect a closed window; the Load handler then
            // replaces both series, so earlier points are lost.
            LivePlotOxy.Model = null;
            Plot = null;
            
        }

        private void BatteryPlotDock_VisibleChanged(object sender, EventArgs e)
        {
            if (Visible && LivePlotOxy.Model == null)
            {
                BatteryPlotDock_Load(sender, e);
            }
        }
    }
}
