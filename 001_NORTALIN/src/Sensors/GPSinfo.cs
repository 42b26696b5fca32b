/*
 * Holds one position record: time, coordinates, direction, speed and satellite count, with the
 * numbers starting at zero.
 */
using System;
using NORTALIN.Web;
using NORTALIN.Sensors;

namespace NORTALIN.Sensors
{
  public class GPSinfo
  {
    public DateTime time;
    public double lat = 0;
    public double lon = 0;
    public double direction = 0;
    public double speed = 0;
    public int sat = 0;
  }
}
