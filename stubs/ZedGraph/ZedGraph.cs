// Stand-in for ZedGraph (the WinForms charting library, served by no package registry).
// Only the members that NORTALIN/main/ReportStructure/reportChart.cs calls; it keeps the
// settings and curves it is given and draws nothing: GraphPane.GetImage returns a blank
// (white) bitmap of the size asked.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ZedGraph
{
    /// <summary>
    /// Keeps the chart settings, axes, curves and text objects it is given as plain fields, and
    /// lays out or draws nothing.
    /// </summary>
    public enum AxisType { Linear, Date }
    public enum FillType { None, Solid }
    public enum SymbolType { None }
    public enum AlignH { Left }
    public enum AlignV { Bottom }
    public enum AlignP { Inside }
    public enum CoordType { AxisXYScale }
    public enum ZOrder { A_InFront }

    public class ZedGraphControl
    {
        public DockStyle Dock;
        public bool IsAntiAlias, IsAutoScrollRange, IsEnableSelection, IsEnableVZoom, IsShowHScrollBar, IsShowPointValues;
        public Point Location;
        public string Name;
        public Keys PanModifierKeys;
        public double ScrollGrace, ScrollMaxX, ScrollMaxY, ScrollMaxY2, ScrollMinX, ScrollMinY, ScrollMinY2;
        public Size Size;
        public int TabIndex;
        public GraphPane GraphPane;

        /// <summary>
        /// This is empty here, whereas in ZedGraph it recalculates the axis scale ranges from the
        /// curve data.
        /// </summary>
        public void AxisChange() { }
        /// <summary>
        /// This is empty here, so nothing is repainted, whereas ZedGraph invalidates the control so
        /// that it redraws.
        /// </summary>
        public void Invalidate() { }
    }

    public class GraphPane
    {
        public RectangleF Rect;
        public Label Title;
        public Axis XAxis, YAxis;
        public Legend Legend = new Legend();
        public List<object> ZoomStack = new List<object>();
        public List<CurveItem> CurveList = new List<CurveItem>();
        public List<TextObj> GraphObjList = new List<TextObj>();
        public bool IsBoundedRanges;

        public GraphPane(RectangleF rect, string title, string xTitle, string yTitle)
        {
            Rect = rect;
            Title = new Label { Text = title };
            XAxis = new Axis(xTitle);
            YAxis = new Axis(yTitle);
        }

        /// <summary>
        /// The symbolType argument is dropped here, whereas ZedGraph gives the new LineItem a
        /// Symbol of that type.
        /// </summary>
        public LineItem AddCurve(string label, PointPairList points, Color color, SymbolType symbolType)
        {
            LineItem curve = new LineItem { Label = label, Points = points, Color = color };
            CurveList.Add(curve);
            return curve;
        }

        // Нет отрисовки - нет и экранных координат
        public PointF GeneralTransform(double x, double y, CoordType coord) { return PointF.Empty; }

        /// <summary>
        /// Returns a white bitmap of the size asked, and ignores dpi and isAntiAlias, whereas
        /// ZedGraph renders the pane's chart into the image.
        /// </summary>
        public Image GetImage(int width, int height, float dpi, bool isAntiAlias)
        {
            Bitmap bmp = new Bitmap(width, height);
            using (Graphics g = Graphics.FromImage(bmp)) g.Clear(Color.White);
            return bmp;
        }
    }

    public class Label
    {
        public string Text = "";
        public bool IsVisible = true;
        public FontSpec FontSpec = new FontSpec();
    }

    public class Legend { public bool IsVisible = true; }

    public class Axis
    {
        public AxisType Type = AxisType.Linear;
        public Scale Scale = new Scale();
        public Label Title;
        public MajorGrid MajorGrid = new MajorGrid();
        public Axis(string title) { Title = new Label { Text = title }; }
    }

    public class Scale
    {
        public FontSpec FontSpec = new FontSpec();
        public string Format = "";
        public AlignP Align;
    }

    public class MajorGrid
    {
        public bool IsVisible, IsZeroLine = true;
        public float DashOff, DashOn, PenWidth = 1f;
        public Color Color = Color.Black;
    }

    public class Border
    {
        public float Width = 1f;
        public bool IsVisible = true;
        public Fill GradientFill = new Fill();
    }

    public class Fill
    {
        public FillType Type = FillType.None;
        public Color Color = Color.White;
        public Fill() { }
        public Fill(Color color) { Color = color; Type = FillType.Solid; }
    }

    public class FontSpec
    {
        public string Family = "Arial";
        public float Size = 12, Angle;
        public Color FontColor = Color.Black;
        public bool IsBold, IsItalic, IsUnderline, IsAntiAlias, IsDropShadow;
        public Border Border = new Border();
        public Fill Fill = new Fill();

        public FontSpec() { }
        public FontSpec(string family, float size, Color color, bool isBold, bool isItalic, bool isUnderline)
        {
            Family = family; Size = size; FontColor = color; IsBold = isBold; IsItalic = isItalic; IsUnderline = isUnderline;
        }

        public FontSpec Clone()
        {
            FontSpec f = (FontSpec)MemberwiseClone();
            f.Border = new Border { Width = Border.Width, IsVisible = Border.IsVisible, GradientFill = new Fill { Type = Border.GradientFill.Type, Color = Border.GradientFill.Color } };
            f.Fill = new Fill { Type = Fill.Type, Color = Fill.Color };
            return f;
        }
    }

    public struct PointPair
    {
        public double X, Y;
        public PointPair(double x, double y) { X = x; Y = y; }
    }

    public class PointPairList : List<PointPair>
    {
        public void Add(double x, double y) { Add(new PointPair(x, y)); }
    }

    // Дата в виде числа дней OLE Automation, как XDate в ZedGraph
    public struct XDate
    {
        public double XLDate;
        public XDate(DateTime dt) { XLDate = dt.ToOADate(); }
        public static implicit operator double(XDate d) { return d.XLDate; }
    }

    public class Location
    {
        public double X, Y;
        public AlignH AlignH;
        public AlignV AlignV;
    }

    public class TextObj
    {
        public string Text;
        public Location Location;
        public ZOrder ZOrder;
        public FontSpec FontSpec = new FontSpec();
        public TextObj(string text, double x, double y) { Text = text; Location = new Location { X = x, Y = y }; }
    }

    public class Line { public float Width = 1f; }

    public class CurveItem
    {
        public string Label;
        public PointPairList Points;
        public Color Color;
        public object Tag;
    }

    public class LineItem : CurveItem
    {
        public Line Line = new Line();
    }
}
