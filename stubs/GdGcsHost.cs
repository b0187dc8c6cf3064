// Stand-in for the gdGCS ground-station host (not public, can't be had): the plug-in interface, the main view's
// static state and events, and the settings that the plug-in uses, with what the host does to drive them.
using DarkUI.Docking;
using gdGCS.GDMavlink;
using log4net;
using System;

namespace GDPlugin
{
    public interface IPlugin
    {
        string Name { get; }
        string InsertAfter { get; }
        string MenuPath { get; }
        string gcsVersion { get; }
        bool isWidget { get; }
        bool isLicenseValidated { get; set; }
        DarkToolWindow pluginUI { get; set; }
        void Run();
        void RunOnStart();
        void RunOnClose();
    }
}

namespace Utilities
{
    public static class Settings
    {
        // The folder the host keeps plug-ins in: here the running program's own folder.
        public static string GetUserPluginsDirectory()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }
    }
}

namespace gdGCS
{
    public class MainView
    {
        public static readonly ILog log = LogManager.GetLogger(typeof(MainView));
        public static MavInterface MavConnection { get; private set; }
        public static bool isDayMode = true;
        public static event EventHandler Connected;
        public static event EventHandler Disconnected;
        public static event EventHandler ColorModeSwitched;

        private static readonly MainView instance = new MainView();
        public readonly AnyPx4 anyPx4 = new AnyPx4();

        public static MainView GetInstance()
        {
            return instance;
        }

        public static void Connect(MavInterface link)
        {
            MavConnection = link;
            link.IsConnected = true;
            Connected?.Invoke(instance, EventArgs.Empty);
            link.GetParamList();
        }

        public static void Disconnect()
        {
            MavConnection.IsConnected = false;
            Disconnected?.Invoke(instance, EventArgs.Empty);
        }

        public static void SwitchColorMode()
        {
            isDayMode = !isDayMode;
            ColorModeSwitched?.Invoke(instance, EventArgs.Empty);
        }
    }

    public class AnyPx4
    {
        // Maps a PX4 parameter name to the connected autopilot's; the simulated vehicle is a PX4.
        public string GetParamName(string px4Name, bool option)
        {
            return px4Name;
        }
    }
}
