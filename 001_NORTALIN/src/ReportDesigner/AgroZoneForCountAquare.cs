using NORTALIN.geoZones;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace NORTALIN.ReportDesigner
{
	/// <summary>
	/// Агрозона, переведенная в метры для подсчета обработанной площади по пикселям (1 пиксель = 1 кв. м)
	/// </summary>
	public class AgroZoneForCountAquare
	{
		/// <summary>
		/// Bitmap size in pixels, i.e. metres, one more than the largest polygon coordinate.
		/// </summary>
		public int poly_max_x_new = 0, poly_max_y_new = 0;		//размер картинки
		public List<Point> polyNew = new List<Point>();		//многоугольник зоны на картинке
		public double def_x_new = 0, def_y_new = 0;			//начало координат (метры)
		/// <summary>
		/// Filled by the conversion below and later passed by ref when tracks are converted, so a
		/// track uses the same mirror line as its zone.
		/// </summary>
		public double max_y_new = -1;						//для зеркалирования по оси Y
		public int poly_pixs = 0;							//пикселей в зоне, считается при первом использовании

		public AgroZoneForCountAquare(fmGeoZone zone)
		{
			// Also sets the origin and mirror values that GetWorkedSquare passes on when it
			// converts tracks into this frame.
			List<fmGeoZonePoint> points = fmGeoZone.smallingPointsCoord_New(zone.points, true, ref def_x_new, ref def_y_new, ref max_y_new);
			foreach (fmGeoZonePoint p in points)
			{
				Point pt = new Point((int)Math.Round(p.longitude, 0), (int)Math.Round(p.latitude, 0));
				polyNew.Add(pt);
				// The +1 makes the largest coordinate fit: a maximum X of 99 gives a width of 100.
				poly_max_x_new = Math.Max(poly_max_x_new, pt.X + 1);
				poly_max_y_new = Math.Max(poly_max_y_new, pt.Y + 1);
			}
		}
	}
}
