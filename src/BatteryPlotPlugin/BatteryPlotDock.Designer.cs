using DarkUI.Docking;
using System.Windows.Forms;

namespace BatteryPlotPlugin
{
    partial class BatteryPlotDock
    {
        private System.ComponentModel.IContainer components;
        private Timer timer1;
        private OxyPlot.WindowsForms.PlotView LivePlotOxy;

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.LivePlotOxy = new OxyPlot.WindowsForms.PlotView();
            this.timer1 = new Timer(this.components);
            this.SuspendLayout();
            // 
            // LivePlotOxy
            // 
            this.LivePlotOxy.Dock = DockStyle.Fill;
            this.LivePlotOxy.Location = new System.Drawing.Point(0, 25);
            this.LivePlotOxy.Name = "LivePlotOxy";
            this.LivePlotOxy.PanCursor = Cursors.Hand;
            this.LivePlotOxy.Size = new System.Drawing.Size(542, 150);
            this.LivePlotOxy.TabIndex = 1;
            this.LivePlotOxy.Text = "plotView1";
            this.LivePlotOxy.ZoomHorizontalCursor = Cursors.SizeWE;
            this.LivePlotOxy.ZoomRectangleCursor = Cursors.SizeNWSE;
            this.LivePlotOxy.ZoomVerticalCursor = Cursors.SizeNS;
            // 
            // timer1
            // 
            this.timer1.Enabled = false;
            this.timer1.Interval = 2000;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // BatteryPlotDock
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.LivePlotOxy);
            this.DefaultDockArea = DarkDockArea.Bottom;
            this.DockText = "Battery Plot";
            this.Margin = new Padding(1);
            this.Name = "BatteryPlotDock";
            this.SerializationKey = "DockBatteryPlot";
            this.Size = new System.Drawing.Size(542, 175);
            this.Tag = "";
            this.WindowClosed += new System.EventHandler(this.BatteryPlotDock_WindowClosed);
            this.Load += new System.EventHandler(this.BatteryPlotDock_Load);
            this.VisibleChanged += new System.EventHandler(this.BatteryPlotDock_VisibleChanged);
            this.ResumeLayout(false);
        }
    }
}
