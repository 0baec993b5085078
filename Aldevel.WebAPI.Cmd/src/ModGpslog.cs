/*
 * GPS log entries and the reply that lists them. Each Gpslog holds one fix for a device: satellite
 * count, heading, position, altitude and speed, stamped with device and server times as strings
 * plus a time zone.
 */
using System;
using System.Collections.Generic;

namespace Aldevel.WebAPI.Cmd
{
    public class Gpslog
    {
        public String DeviceName { get; set; }
        public String DriverName { get; set; }
        public String DeviceID { get; set; }

        public int GpsSN { get; set; }
        public int GpsFix { get; set; }
        public int GpsSatNum { get; set; }
        public double GpsHeading { get; set; }
        public double GpsLatitude { get; set; }
        public double GpsLongitude { get; set; }
        public double GpsAltitude { get; set; }
        public double GpsSpeed { get; set; }
        /// <summary>
        /// G-sensor data stays a single string and is not split into numbers.
        /// </summary>
        public String GSensor { get; set; }
        public String DeviceTime { get; set; }
        public String ServerTime { get; set; }
        public String TimeZone { get; set; }
    }

    public class GpsObject
    {
        public String code { get; set; }
        public String msg { get; set; }
        public List<Gpslog> gpslog { get; set; }
    }
    
}
