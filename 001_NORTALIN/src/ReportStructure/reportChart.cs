/*
 * Renders line charts off screen with a ZedGraph control and returns them as images. A caller adds
 * curves with addCurve, optionally with highlighted segments that carry a value label, then calls
 * getImage to lay out the axes and draw the result. All calls share the single zg1 control and its
 * GraphPane, so curves and labels accumulate until clearAll replaces them. Errors while adding a
 * curve come back through the error out parameter, while failures in building the control or
 * rendering are discarded.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using ZedGraph;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using NORTALIN.Base;



namespace NORTALIN.ReportStructure
{
    public class reportChart
    {
        /// <summary>
        /// The only chart state; createComponent replaces it as a whole.
        /// </summary>
        ZedGraphControl zg1;
        /// <summary>
        /// Defaults that createComponent uses until the constructor overwrites them; they are also
        /// the pixel size getImage renders at.
        /// </summary>
        int width = 800;
        int height = 300;
        public reportChart(int imgWidth, int imgHeight)
        {
            // createComponent runs before width and height are assigned, so the first pane is
            // built at 800 by 300. The supplied size applies to rendering in getImage and to panes
            // made by clearAll.
            createComponent();
            width = imgWidth;
            height = imgHeight;
        }


        void createComponent()
        {
            // Any exception here is discarded and zg1 keeps its earlier value, which is null if
            // the first build fails; addCurve and getImage then fail inside their own catch
            // blocks.
            try
            {
                this.zg1 = new ZedGraphControl();
                this.zg1.Dock = DockStyle.Fill;
                this.zg1.IsAntiAlias = true;
                this.zg1.IsAutoScrollRange = true;
                this.zg1.IsEnableSelection = true;
                this.zg1.IsEnableVZoom = false;
                this.zg1.IsShowHScrollBar = true;
                this.zg1.IsShowPointValues = true;
                this.zg1.Location = new System.Drawing.Point(0, 0);
                this.zg1.Name = "zg1";
                this.zg1.PanModifierKeys = Keys.None;
                this.zg1.ScrollGrace = 0;
                this.zg1.ScrollMaxX = 0;
                this.zg1.ScrollMaxY = 0;
                this.zg1.ScrollMaxY2 = 0;
                this.zg1.ScrollMinX = 0;
                this.zg1.ScrollMinY = 0;
                this.zg1.ScrollMinY2 = 0;
                this.zg1.Size = new System.Drawing.Size(this.width, this.height);
                this.zg1.TabIndex = 11;
                // The pane rectangle uses the current field size, and its title and axis labels
                // start empty; addCurve sets them later.
                this.zg1.GraphPane = new GraphPane(new RectangleF(0, 0, this.width, this.height), "", "", "");
            }
            catch { }
        }

        /// <summary>
        /// Discards all curves, labels and settings by building a new control and pane at the
        /// current width and height.
        /// </summary>
        public void clearAll()
        {
            createComponent();
        }

        /// <summary>
        /// Overload without highlighted segments: it forwards null segment lists, and error ends up
        /// as the full overload sets it.
        /// </summary>
        public void addCurve(bool isDateX, List<object> xVals, List<double> yVals, string unitsY, string curveName, string Xtitle, out string error, Color lineColor)
        {
            List<List<DateTime>> x_vals = null;
            List<List<double>> y_vals = null;
            List<double> z_val = null;
            error = null;
            addCurve(isDateX, xVals, yVals, unitsY, curveName, Xtitle,
                x_vals, y_vals, z_val, out error, lineColor);
        }

        /// <summary>
        /// Adds one curve to the shared pane and restyles its axes. Null or empty xVals or yVals
        /// make it return at once, with error null and nothing drawn. Each x is paired with the y
        /// at the same index, so a shorter yVals raises an index exception, which is caught and
        /// returned in error.
        /// </summary>
        public void addCurve(bool isDateX, List<object> xVals, List<double> yVals, string unitsY, string curveName, string Xtitle,
            List<List<DateTime>> z_x, List<List<double>> z_y, List<double> z_v, out string error, Color lineColor)
        {
            error = null;
            if (xVals == null) return;
            if (yVals == null) return;
            if (xVals.Count == 0) return;
            if (yVals.Count == 0) return;

            // одна кривая 
            try
            {

                GraphPane myPane = zg1.GraphPane;

                // Clears the pane's saved zoom states before the new curve is added.
                myPane.ZoomStack.Clear();

                FontFamily famUnit = new FontFamily("Arial");

                myPane.XAxis.Scale.FontSpec = new FontSpec(famUnit.Name, 18, Color.Black, false, false, false);
                myPane.XAxis.Scale.FontSpec.Border.Width = 0f;
                myPane.XAxis.Scale.FontSpec.Border.GradientFill.Type = FillType.None;
                myPane.XAxis.Scale.FontSpec.Border.IsVisible = false;
                myPane.XAxis.Scale.FontSpec.IsAntiAlias = true;
                myPane.XAxis.Scale.FontSpec.IsDropShadow = false;
                myPane.XAxis.Scale.FontSpec.Fill.Type = FillType.None;

                myPane.YAxis.Scale.FontSpec = new FontSpec(famUnit.Name, 18, Color.Black, false, false, false);
                myPane.YAxis.Scale.FontSpec.Angle = 90;
                myPane.YAxis.Scale.FontSpec.Border.Width = 0f;
                myPane.YAxis.Scale.FontSpec.Border.GradientFill.Type = FillType.None;
                myPane.YAxis.Scale.FontSpec.Border.IsVisible = false;
                myPane.YAxis.Scale.FontSpec.IsAntiAlias = true;
                myPane.YAxis.Scale.FontSpec.IsDropShadow = false;
                myPane.YAxis.Scale.FontSpec.Fill.Type = FillType.None;

                myPane.XAxis.Title.FontSpec = new FontSpec(famUnit.Name, 18, Color.Black, false, false, false);
                myPane.XAxis.Title.FontSpec.Border.Width = 0f;
                myPane.XAxis.Title.FontSpec.Border.GradientFill.Type = FillType.None;
                myPane.XAxis.Title.FontSpec.Border.IsVisible = false;
                myPane.XAxis.Title.FontSpec.IsAntiAlias = true;
                myPane.XAxis.Title.FontSpec.IsDropShadow = false;
                myPane.XAxis.Title.FontSpec.Fill.Type = FillType.None;

                myPane.Title.IsVisible = false;

                // Both date branches set the same dd.MM.yy HH:mm tick format; a linear axis keeps
                // ZedGraph's default number format.
                if (isDateX)
                {
                    myPane.XAxis.Type = AxisType.Date;
                    if (xVals.Count > 0)
                    {
                        myPane.XAxis.Scale.Format = "dd.MM.yy HH:mm";
                        
                    }
                    else myPane.XAxis.Scale.Format = "dd.MM.yy HH:mm";
                }
                else
                {
                    myPane.XAxis.Type = AxisType.Linear;

                }

                myPane.XAxis.Title.Text = Xtitle;
                myPane.YAxis.Title.Text = "";

                myPane.XAxis.MajorGrid.IsVisible = true;
                myPane.YAxis.MajorGrid.IsVisible = true;

                myPane.YAxis.MajorGrid.IsZeroLine = false;
                myPane.YAxis.MajorGrid.DashOff = 10;
                myPane.XAxis.MajorGrid.DashOff = 10;
                myPane.YAxis.MajorGrid.DashOn = 10;
                myPane.XAxis.MajorGrid.DashOn = 10;
                myPane.YAxis.MajorGrid.PenWidth = 0.5f;
                myPane.XAxis.MajorGrid.PenWidth = 0.5f;
                myPane.YAxis.MajorGrid.Color = Color.Silver;
                myPane.XAxis.MajorGrid.Color = Color.Silver;
                myPane.YAxis.Scale.Align = AlignP.Inside;

                SetSize();

                PointPairList points = new PointPairList();

                for (int i = 0; i < xVals.Count; i++)
                {
                    if (isDateX)
                    {
                        XDate xVal = new XDate(DateTime.Parse(xVals[i].ToString()));
                        points.Add(xVal, yVals[i]);
                    }
                    else
                        points.Add(Convert.ToDouble(xVals[i]), yVals[i]);
                }


                myPane.Legend.IsVisible = false;

                // The legend is shown only when curves were already on the pane before this call,
                // and highlight segments from earlier calls count too.
                if (myPane.CurveList.Count > 0)
                {
                    myPane.Legend.IsVisible = true;

                }

                // Each z_x[i] with z_y[i] forms one highlight segment, drawn 4 pixels wide and
                // labelled at its last point with z_v[i]. The three lists are indexed together, so
                // z_y and z_v need at least as many entries as z_x.
                if( z_x!=null)
                {
                    for (int i = 0; i < z_x.Count; i++)
                    {
                        PointPairList pl = new PointPairList();

                        for (int j = 0; j < z_x [i].Count; j++)
                        {
                            XDate xVal = new XDate(z_x[i ][j ]);
                            pl.Add(xVal, z_y[i][j]);
                        }

                        if (pl.Count > 0)
                        {
                            Color col = Color.FromArgb(42, 231, 152);
                           
                            double val = z_v[i];
                            
                            PointF point = myPane.GeneralTransform(
                            pl[pl.Count - 1].X,
                            pl[pl.Count - 1].Y,
                            CoordType.AxisXYScale);

                            // Negative values are shown as their absolute value on a red segment
                            // instead of the default green, so -3.456 becomes 3.46 in red.
                            string s_val = doubleToStr(val, 2);
                            if (val < 0)
                            {
                                s_val = doubleToStr(Math.Abs(val), 2);
                                col = Color.Red;
                            }

                            // The label sits one y-axis unit above the last point, anchored by its
                            // left bottom corner, in a bordered light-yellow box using the x-axis
                            // title font.
                            TextObj text = new TextObj(s_val, pl[pl.Count - 1].X, pl[pl.Count - 1].Y + 1);
                            text.ZOrder = ZOrder.A_InFront;

                            text.Location.AlignH = AlignH.Left;
                            text.Location.AlignV = AlignV.Bottom;

                            text.FontSpec = myPane.XAxis.Title.FontSpec.Clone();
                            text.FontSpec.Border.Width = 1f;
                            text.FontSpec.Border.IsVisible = true;
                            text.FontSpec.Fill = new Fill(Color.LightYellow);

                            myPane.GraphObjList.Add(text);
                            // Segment curves get an empty name and no Tag, so getImage's sort
                            // treats their tag as 0.
                            LineItem curve1 = myPane.AddCurve("", pl, col, SymbolType.None);
                            curve1.Line.Width = 4f ;
                        }
                    }

                }



                LineItem curve = myPane.AddCurve(curveName, points, lineColor, SymbolType.None);
                // The tag is minus the curve count after adding: in an empty pane the first main
                // curve gets -1, and a next call with two segments gives its main curve -4.
                curve.Tag = 0 - myPane.CurveList.Count;
                curve.Line.Width = 2f;



            }
            catch (Exception et)
            {
                error = et.ToString();
            }


        }

        /// <summary>
        /// Sorts curves by tag, recalculates the axes and draws the pane at width by height with a
        /// 600 dpi setting and anti-aliasing. Ascending tag order puts the latest main curve first
        /// and untagged segment curves last. Any failure returns null, but a failed save is ignored
        /// and the image is still returned.
        /// </summary>
        public Image getImage(bool needSave, string fileName)
        {
            Image ret = null;
            try
            {
                zg1.GraphPane.CurveList.Sort(new CurveItemTagComparer());
                zg1.GraphPane.IsBoundedRanges = true;

                zg1.AxisChange();
                zg1.Invalidate();

                Image img = zg1.GraphPane.GetImage(this.width, this.height, 600, true);

                try
                {
                    if (needSave)
                        img.Save(fileName, System.Drawing.Imaging.ImageFormat.Bmp);
                }
                catch { }

                ret = img;

            }
            catch (Exception)
            {
            }

            return ret;
        }

      

        void SetSize()
        {
        }

        /// <summary>
        /// Formats with at most digitNum decimals and an en-US dot separator, dropping trailing
        /// zeros: with 2 digits, 2.50 gives "2.5", and with 0 digits the pattern has no decimal
        /// point.
        /// </summary>
        string doubleToStr(double val, int digitNum)
        {

            string formatString = "######0";
            if (digitNum > 0)
                formatString = formatString + ".";
            for (int iii = 0; iii < digitNum; iii++)
                formatString = formatString + "#";
            string ret = val.ToString(formatString, new CultureInfo("en-US"));
            return ret;

        }

        class CurveItemTagComparer : IComparer<CurveItem>
        {
            /// <summary>
            /// Orders by integer Tag; any non-int tag, or none at all, counts as 0.
            /// </summary>
            public int Compare(CurveItem x, CurveItem y)
            {
                return (x.Tag is int ? (int)x.Tag : 0).CompareTo(y.Tag is int ? (int)y.Tag : 0);
            }
        }

    }
}
