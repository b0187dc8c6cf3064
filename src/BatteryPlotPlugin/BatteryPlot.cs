/*
 * Registers a docked widget with the host, listed under View/Battery Plot, whose Run creates the
 * BatteryPlotDock window that draws and checks battery voltage.
 */
using GDPlugin;
using DarkUI.Docking;

namespace BatteryPlotPlugin
{
    /// <summary>
    /// Simple battery plot plugin
    /// </summary>
    public class BatteryPlot : IPlugin
    {
        public DarkToolWindow pluginUI { get; set; }

        public string Name { get { return "Battery Plot"; } }

        public string InsertAfter { get { return ""; } }

        public string MenuPath { get { return "View/Battery Plot"; } }

        public string gcsVersion { get { return "1.8.11.0"; } }

        public bool isWidget { get { return true; } }

        public bool isLicenseValidated { get; set; }

        public void Run()
        {
            // Each call builds a new dock, and the key set next replaces the one the designer
            // gives the window.
            pluginUI = new BatteryPlotDock();
            pluginUI.SerializationKey = "BatteryPlotPlugin";
        }

        public void RunOnClose()
        {
        }

        public void RunOnStart()
        {
        }



    }
}
