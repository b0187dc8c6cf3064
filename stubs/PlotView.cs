// Stand-in for OxyPlot.WindowsForms' PlotView (not served here; OxyPlot.Core is): shows a PlotModel drawn with
// System.Drawing. No tracker, zoom or pan: those members do nothing.
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace OxyPlot.WindowsForms
{
    public class PlotView : Control, IPlotView
    {
        private PlotModel model;

        public PlotView()
        {
            DoubleBuffered = true;
        }

        public PlotModel Model
        {
            get { return model; }
            set
            {
                if (model != null)
                {
                    ((IPlotModel)model).AttachPlotView(null);
                }
                model = value;
                if (model != null)
                {
                    ((IPlotModel)model).AttachPlotView(this);
                }
                InvalidatePlot(true);
            }
        }

        public Cursor PanCursor { get; set; }
        public Cursor ZoomHorizontalCursor { get; set; }
        public Cursor ZoomRectangleCursor { get; set; }
        public Cursor ZoomVerticalCursor { get; set; }

        public PlotModel ActualModel { get { return model; } }
        Model IView.ActualModel { get { return model; } }
        /// <summary>
        /// Always null here, whereas OxyPlot's PlotView falls back to a default PlotController when
        /// none is set.
        /// </summary>
        public IController ActualController { get { return null; } }
        public OxyRect ClientArea { get { return new OxyRect(0, 0, Width, Height); } }

        public void InvalidatePlot(bool updateData = true)
        {
            if (model != null)
            {
                ((IPlotModel)model).Update(updateData);
            }
            Invalidate();
        }

        public void HideTracker() { }
        /// <summary>
        /// In OxyPlot these show a tracker and a zoom rectangle on screen, and SetCursorType and
        /// SetClipboardText change the cursor and the clipboard. Here all of them are empty.
        /// </summary>
        public void ShowTracker(TrackerHitResult trackerHitResult) { }
        public void HideZoomRectangle() { }
        public void ShowZoomRectangle(OxyRect rectangle) { }
        public void SetCursorType(CursorType cursorType) { }
        public void SetClipboardText(string text) { }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (model != null)
            {
                ((IPlotModel)model).Render(new GraphicsRenderContext(e.Graphics), ClientArea);
            }
            base.OnPaint(e);
        }
    }

    internal class GraphicsRenderContext : RenderContextBase
    {
        private readonly Graphics g;
        private readonly Stack<GraphicsState> clips = new Stack<GraphicsState>();

        public GraphicsRenderContext(Graphics graphics)
        {
            g = graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
        }

        public override int ClipCount { get { return clips.Count; } }

        /// <summary>
        /// The lineJoin and edgeRenderingMode arguments are ignored, and every line is drawn
        /// antialiased.
        /// </summary>
        public override void DrawLine(IList<ScreenPoint> points, OxyColor stroke, double thickness, EdgeRenderingMode edgeRenderingMode, double[] dashArray, LineJoin lineJoin)
        {
            if (points.Count > 1 && stroke.IsVisible() && thickness > 0)
            {
                using (Pen pen = NewPen(stroke, thickness, dashArray))
                {
                    g.DrawLines(pen, ToPoints(points));
                }
            }
        }

        public override void DrawPolygon(IList<ScreenPoint> points, OxyColor fill, OxyColor stroke, double thickness, EdgeRenderingMode edgeRenderingMode, double[] dashArray, LineJoin lineJoin)
        {
            if (points.Count < 2)
            {
                return;
            }
            PointF[] polygon = ToPoints(points);
            if (fill.IsVisible())
            {
                using (Brush brush = new SolidBrush(ToColor(fill)))
                {
                    g.FillPolygon(brush, polygon);
                }
            }
            if (stroke.IsVisible() && thickness > 0)
            {
                using (Pen pen = NewPen(stroke, thickness, dashArray))
                {
                    g.DrawPolygon(pen, polygon);
                }
            }
        }

        /// <summary>
        /// maxSize is ignored, so text is never clipped to it, unlike OxyPlot's WindowsForms
        /// renderer.
        /// </summary>
        public override void DrawText(ScreenPoint p, string text, OxyColor fill, string fontFamily, double fontSize, double fontWeight, double rotate, HorizontalAlignment halign, VerticalAlignment valign, OxySize? maxSize)
        {
            if (string.IsNullOrEmpty(text) || !fill.IsVisible())
            {
                return;
            }
            using (Font font = NewFont(fontFamily, fontSize, fontWeight))
            using (Brush brush = new SolidBrush(ToColor(fill)))
            {
                SizeF size = g.MeasureString(text, font);
                float dx = halign == HorizontalAlignment.Center ? -size.Width / 2 : halign == HorizontalAlignment.Right ? -size.Width : 0;
                float dy = valign == VerticalAlignment.Middle ? -size.Height / 2 : valign == VerticalAlignment.Bottom ? -size.Height : 0;
                Matrix transform = g.Transform;
                g.TranslateTransform((float)p.X, (float)p.Y);
                g.RotateTransform((float)rotate);
                g.DrawString(text, font, brush, dx, dy);
                g.Transform = transform;
            }
        }

        public override OxySize MeasureText(string text, string fontFamily, double fontSize, double fontWeight)
        {
            if (string.IsNullOrEmpty(text))
            {
                return OxySize.Empty;
            }
            using (Font font = NewFont(fontFamily, fontSize, fontWeight))
            {
                SizeF size = g.MeasureString(text, font);
                return new OxySize(size.Width, size.Height);
            }
        }

        public override void PushClip(OxyRect clippingRectangle)
        {
            clips.Push(g.Save());
            g.SetClip(new RectangleF((float)clippingRectangle.Left, (float)clippingRectangle.Top, (float)clippingRectangle.Width, (float)clippingRectangle.Height), CombineMode.Intersect);
        }

        public override void PopClip()
        {
            g.Restore(clips.Pop());
        }

        private static Font NewFont(string fontFamily, double fontSize, double fontWeight)
        {
            return new Font(fontFamily ?? "Arial", (float)fontSize, fontWeight >= 700 ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
        }

        private static Pen NewPen(OxyColor stroke, double thickness, double[] dashArray)
        {
            Pen pen = new Pen(ToColor(stroke), (float)thickness);
            if (dashArray != null && dashArray.Length > 0)
            {
                pen.DashPattern = dashArray.Select(d => (float)(d / thickness)).ToArray();
            }
            return pen;
        }

        private static Color ToColor(OxyColor c)
        {
            return Color.FromArgb(c.A, c.R, c.G, c.B);
        }

        private static PointF[] ToPoints(IList<ScreenPoint> points)
        {
            return points.Select(p => new PointF((float)p.X, (float)p.Y)).ToArray();
        }
    }
}
