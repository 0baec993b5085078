/*
 * Event log entries and the reply that lists them. Each Eventlog ties an event to a device, its
 * driver and a user, and records serial number, type, severity, level and position. Server and
 * device times are kept as strings with a separate time zone.
 */
using System;
using System.Collections.Generic;

namespace Aldevel.WebAPI.Cmd
{
    public class Eventlog
    {
        public String DeviceName { get; set; }
        public String DriverName { get; set; }
        public String DeviceID { get; set; }
        public int EventSN { get; set; }
        public String EventType { get; set; }
        
        /// <summary>
        /// The property name is spelled Serverity, and any rename must be matched everywhere it is
        /// referenced.
        /// </summary>
        public int Serverity { get; set; }
        public int Level { get; set; }
        public double EventLatitude { get; set; }
        public double EventLongitude { get; set; }
        public String UserName { get; set; }
        public String Description { get; set; }
        public String ServerTime { get; set; }
        public String DeviceTime { get; set; }
        public String TimeZone { get; set; }

    }

    public class EventObject
    {
        public String code { get; set; }
        public String msg { get; set; }
        public List<Eventlog> eventlog { get; set; }
    }
}
