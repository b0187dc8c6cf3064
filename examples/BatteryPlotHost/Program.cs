// The host's part of gdGCS, for trying the plug-in: a main window that loads Battery Plot, its menu entry,
// a simulated vehicle replaying a telemetry file, and the night-mode switch.
using BatteryPlotPlugin;
using DarkUI.Docking;
using gdGCS;
using gdGCS.GDMavlink;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace BatteryPlotHost
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            log4net.Config.BasicConfigurator.Configure();
            // The first argument without '=' names the telemetry file, and by default that is
            // discharge.csv beside the program. Each NAME=VALUE argument becomes one of the
            // vehicle's parameters, parsed with the invariant culture, so "BAT1_N_CELLS=6" gives
            // 6.0. A repeated name makes ToDictionary throw.
            string file = args.FirstOrDefault(a => !a.Contains("=")) ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "discharge.csv");
            // Blank lines are dropped here, so every index that step reaches is a data line.
            string[] telemetry = File.ReadAllLines(file).Where(l => l.Trim().Length > 0).ToArray();
            int next = 0;
            var vehicle = new MavInterface(args.Where(a => a.Contains("=")).Select(a => a.Split('='))
                .ToDictionary(p => p[0], p => double.Parse(p[1], CultureInfo.InvariantCulture)));

            // One line of the telemetry file: "voltage;current;consumed" (V; A; mAh), or "NAME=VALUE" set from the station.
            Action step = () =>
            {
                // Once the file runs out, the vehicle keeps the last values it was given.
                if (next >= telemetry.Length)
                {
                    return;
                }
                // Splitting on both '=' and ';' means that any line with exactly two fields goes
                // to SetParam, for example "BAT1_CAPACITY=5000". A reading such as "33.3;10;0"
                // gives three fields.
                string[] line = telemetry[next++].Split('=', ';');
                if (line.Length == 2)
                {
                    vehicle.SetParam(line[0], double.Parse(line[1], CultureInfo.InvariantCulture));
                    return;
                }
                vehicle.CurrentState.VehicleBateryVoltage = float.Parse(line[0], CultureInfo.InvariantCulture);
                vehicle.CurrentState.VehicleBatteryCurrent = float.Parse(line[1], CultureInfo.InvariantCulture);
                vehicle.CurrentState.VehicleBatteryConsumed = int.Parse(line[2], CultureInfo.InvariantCulture);
            };

            var plugin = new BatteryPlot();
            plugin.RunOnStart();
            // pluginUI is read only after Run.
            plugin.Run();
            DarkToolWindow dock = plugin.pluginUI;
            DockStyle dockStyle;
            // The DarkDockArea names Left, Right and Bottom parse as the DockStyle of the same
            // name. Document has no DockStyle match, so TryParse fails and the window fills the
            // form.
            dock.Dock = Enum.TryParse(dock.DefaultDockArea.ToString(), out dockStyle) ? dockStyle : DockStyle.Fill;
            dock.Height = 260;

            var form = new Form { Text = "gdGCS (example host)", Width = 900, Height = 480 };
            form.Controls.Add(dock);
            var menu = new MenuStrip();
            // Only the first two segments of MenuPath are used, as the top menu and its entry.
            string[] menuPath = plugin.MenuPath.Split('/');
            var view = new ToolStripMenuItem(menuPath[0]);
            view.DropDownItems.Add(menuPath[1], null, (s, e) =>
            {
                // A dock with a parent is showing, so the entry closes it, which takes it off the
                // form. Otherwise the entry adds it back and shows it.
                if (dock.Parent != null)
                {
                    dock.Close();
                    return;
                }
                form.Controls.Add(dock);
                dock.Visible = true;
            });
            view.DropDownItems.Add("Night mode", null, (s, e) =>
            {
                MainView.SwitchColorMode();
                ((ToolStripMenuItem)s).Checked = !MainView.isDayMode;
            });
            var vehicleMenu = new ToolStripMenuItem("Vehicle");
            vehicleMenu.DropDownItems.Add("Disconnect", null, (s, e) => MainView.Disconnect());
            vehicleMenu.DropDownItems.Add("Connect", null, (s, e) => MainView.Connect(vehicle));
            menu.Items.Add(view);
            menu.Items.Add(vehicleMenu);
            form.Controls.Add(menu);
            form.MainMenuStrip = menu;
            form.FormClosed += (s, e) => plugin.RunOnClose();

            // The first line is applied before connecting, so the vehicle already holds a reading
            // or a parameter when Connect runs.
            step();
            MainView.Connect(vehicle);
            // One telemetry line is replayed each second, and only while the vehicle is connected.
            // Disconnect pauses the replay, and Connect resumes it at the next line.
            var replay = new Timer { Interval = 1000, Enabled = true };
            replay.Tick += (s, e) =>
            {
                if (vehicle.IsConnected)
                {
                    step();
                }
            };
            Application.Run(form);
        }
    }
}
