/*
 * Estimates how much of a geozone a trailer track has covered by drawing both on a bitmap. The
 * zone polygon is filled in blue, and the track is drawn over it as a semi-transparent green line
 * as wide as the trailer. The share of blue pixels that disappear gives the worked percent and the
 * worked square. Prepared zones, and their blue pixel counts, are cached per geo_id and reused
 * across calls.
 */
using NORTALIN.geoZones;
using NORTALIN.Sensors;
using NORTALIN.Web;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace NORTALIN.ReportDesigner
{
	public class AgroReportItems
	{
		public List<AgroZoneVisit> agroZonesVisits = null;
		public List<Period> trailerSensorPeriods = null;
		public int minAgrozonesSquarePercent = 0;
		public Fsensor trailerWorkSens;
		public bool disableAgroZonesTrackOverlay = false;
		public int minSecondsBetweenAgroZonesVisits = 0;
		/// <summary>
		/// Keyed by geo_id and filled lazily by GetPreparedZone; nothing shown here removes
		/// entries, so a zone is prepared once per instance.
		/// </summary>
		public Dictionary<UInt64, AgroZoneForCountAquare> preparedZones = new Dictionary<ulong, AgroZoneForCountAquare>();
		public Dictionary<string, AgroZoneVisit> agroZoneVisitCache = new Dictionary<string, AgroZoneVisit>();

		/// <summary>
		/// Returns the cached prepared zone, or builds and stores one on first request, so the
		/// cached poly_pixs survives between calls.
		/// </summary>
		AgroZoneForCountAquare GetPreparedZone(fmGeoZone zone)
		{
			if (preparedZones.ContainsKey(zone.geo_id))
				return preparedZones[zone.geo_id];
			else
			{
				var apreparedZone = new AgroZoneForCountAquare((fmGeoZone)zone);
				preparedZones[zone.geo_id] = apreparedZone;
				return apreparedZone;
			}
		}

		public double GetWorkedSquare(FMWork worker, fmGeoZone zone, NORTALIN.Reference.fmTrailer trailer, ApiTrack track, out double workedPercent)
		{
			var workedSquare = 0.0;
			workedPercent = 0;

			var preparedZone = GetPreparedZone(zone);

			System.Drawing.Bitmap map = null;
			System.Drawing.Graphics g = null;

			// The bitmap is sized to the prepared zone's pixel extents, so the projected zone and
			// track coordinates must fall inside them.
			map = new Bitmap(preparedZone.poly_max_x_new, preparedZone.poly_max_y_new);
			g = Graphics.FromImage(map);

			g.FillPolygon(System.Drawing.Brushes.Blue, preparedZone.polyNew.ToArray());
			g.Flush();

			// With alpha 50, blending green over a blue pixel gives a colour that is no longer
			// pure blue, so covered pixels drop out of the blue count.
			var Pen = new Pen(Color.FromArgb(50, Color.Green), (float)trailer.Width);
			var pointsTr = new List<fmGeoZonePoint>();
			for (var k = 0; k < track.coords.Count; k++)
			{
				pointsTr.Add(new fmGeoZonePoint(track.coords[k].lat, track.coords[k].lon, k));
			}
			var pointsTrReal = fmGeoZone.ConvertPointsToMetersCoordSystem(pointsTr);

			// The track is shifted into the same pixel frame as the zone polygon. max_y_new is
			// passed by ref, so the call can change the cached zone.
			pointsTrReal = fmGeoZone.smallingPointsCoordAsDefCoords_New(pointsTrReal, true, preparedZone.def_x_new, preparedZone.def_y_new, ref preparedZone.max_y_new);
			var pointsTrReal2 = new List<Point>();
			foreach (var item in pointsTrReal)
			{
				pointsTrReal2.Add(new Point((int)Math.Round(item.longitude, 0), (int)Math.Round(item.latitude, 0)));
			}


			if (pointsTrReal2.Count > 1)
			{
				// The blue count has to be taken before DrawLines runs, because afterwards part of
				// the zone is already covered.
				if (preparedZone.poly_pixs == 0)
					preparedZone.poly_pixs = ReportStructure.AgroReport.AgroReport.getCountPixels(System.Drawing.Color.Blue, map);
				g.DrawLines(Pen, pointsTrReal2.ToArray());//Объезженная территория
				g.Flush();

			}

			if (preparedZone.poly_pixs > 0)
			{
				var evn_pixs = ReportStructure.AgroReport.AgroReport.getCountPixels(System.Drawing.Color.Blue, map);
				// For example, poly_pixs 2000 with 500 blue pixels left gives 100 - 25 = 75
				// percent.
				var worked_percent = 100.0 - (evn_pixs / (double)preparedZone.poly_pixs * 100.0);
				// geo_length is divided by 10000 and scaled by the percent; geo_length 50000 at 75
				// percent gives 3.75.
				workedSquare = (zone.geo_length / 10000) * (worked_percent / 100);
				workedPercent = worked_percent;
			}
			Pen.Dispose();
			g.Dispose();
			map.Dispose();
			return workedSquare;
		}

		/// <summary>
		/// Same measurement as GetWorkedSquare, but it rejects short tracks, paints a white
		/// background, saves the image and logs any failure instead of throwing.
		/// </summary>
		public double GetWorkedSquareNew(FMWork worker, fmGeoZone zone, NORTALIN.Reference.fmTrailer trailer, ApiTrack track, out double workedPercent)
		{
			double workedSquare = 0.0;
			workedPercent = 0;

			// A single point cannot be drawn as a line, so the result stays 0.
			if (track == null || track.coords.Count < 2)
				return workedSquare;
			System.Drawing.Bitmap map = null;
			System.Drawing.Graphics g = null;
			System.Drawing.Pen Pen = null;
			try
			{

				var preparedZone = GetPreparedZone(zone);

				var zoneColor = System.Drawing.Color.Blue;
				var trailerColor = System.Drawing.Color.FromArgb(50, Color.Green);
				var zoneBrush = System.Drawing.Brushes.Blue;



				var pointsTr = new List<fmGeoZonePoint>();
				for (var k = 0; k < track.coords.Count; k++)
				{
					pointsTr.Add(new fmGeoZonePoint(track.coords[k].lat, track.coords[k].lon, k));
				}
				var pointsTrReal = fmGeoZone.ConvertPointsToMetersCoordSystem(pointsTr);

				map = new Bitmap(preparedZone.poly_max_x_new, preparedZone.poly_max_y_new, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
				g = Graphics.FromImage(map);

				// The white fill keeps the background from being counted as blue.
				g.FillRectangle(System.Drawing.Brushes.White, 0, 0, preparedZone.poly_max_x_new, preparedZone.poly_max_y_new);
				g.FillPolygon(zoneBrush, preparedZone.polyNew.ToArray());
				g.Flush();

				Pen = new Pen(trailerColor, (float)trailer.Width);
				pointsTrReal = fmGeoZone.smallingPointsCoordAsDefCoords_New(pointsTrReal, true, preparedZone.def_x_new, preparedZone.def_y_new, ref preparedZone.max_y_new);
				var pointsTrReal2 = new List<Point>();
				foreach (var item in pointsTrReal)
				{					
					pointsTrReal2.Add(new Point((int)Math.Round(item.longitude, 0), (int)Math.Round(item.latitude, 0)));
				}

				if (pointsTrReal2.Count > 1)
				{
					if (preparedZone.poly_pixs == 0)
					{
						preparedZone.poly_pixs = ReportStructure.AgroReport.AgroReport.getCountPixels(zoneColor, map);
					}
					g.DrawLines(Pen, pointsTrReal2.ToArray());
					g.Flush();

					//Save graphics
					try
					{
						// Each image goes under the worker's config path, named by zone id plus
						// the first and last track timestamps. A save error is logged and does not
						// stop the calculation.
						var DirPath = worker.ConfigFilePath + Path.DirectorySeparatorChar.ToString() + "agro_report_graphic";
						if (!Directory.Exists(DirPath))
							Directory.CreateDirectory(DirPath);

						var filePath = Path.Combine(DirPath, 
							string.Format("{0}_{1}_{2}.png", zone.geo_id, track.coords[0].dt.ToString("yyyy_MM_dd_HH_mm_ss"), track.coords[track.coords.Count - 1].dt.ToString("yyyy_MM_dd_HH_mm_ss")));
						map.Save(filePath, System.Drawing.Imaging.ImageFormat.Png);
					}
					catch(Exception ex)
					{
						worker.AddError("save agro graphic", ex);
					}					
				}

				if (preparedZone.poly_pixs > 0)
				{
					var evn_pixs = ReportStructure.AgroReport.AgroReport.getCountPixels(zoneColor, map);
					var worked_percent = 100.0 - (evn_pixs / (double)preparedZone.poly_pixs * 100.0);
					workedSquare = (zone.geo_length / 10000) * (worked_percent / 100);
					workedPercent = worked_percent;
				}
			}
			catch(Exception ex)
			{
				worker.AddError("GetWorkedSquare in ReportHelper. zone: " + zone.geo_name, ex);
			}
			finally
			{
				if (Pen != null)
					Pen.Dispose();
				if (g != null)
					g.Dispose();
				if (map != null)
					map.Dispose();
			}

			return workedSquare;
		}
	}
}
