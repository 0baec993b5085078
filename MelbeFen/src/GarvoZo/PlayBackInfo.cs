/*
 * Carries the same connection and display settings as LiveInfo plus an unsigned timestamp, as a
 * serializable mutable object. The constructor copies its nine arguments and fills devIndex and
 * sectionID with 0.
 */
using System;

namespace MelbeFen.GarvoZo
{
    [Serializable]
    public class PlayBackInfo
    {
        public PlayBackInfo(
            string _ip,
            string _gateway,
            int _port,
            int _cameraID,
            int _displayCH,
            uint _timestamp,
            int _timeOut,
            string _chTitle,
            string _uid)
        {
            this.ip = _ip;
            this.gateway = _gateway;
            this.port = _port;
            // Neither devIndex nor sectionID has a constructor parameter, so both start at 0 until
            // a caller sets them.
            this.devIndex = 0;
            this.cameraID = _cameraID;
            this.displayCh = _displayCH;
            this.sectionID = 0;
            this.timestamp = _timestamp;
            this.timeOut = _timeOut;
            this.chTitle = _chTitle;
            this.uid = _uid;
        }

        public string ip { set; get; }
        public string gateway { set; get; }
        public int port { set; get; }
        public int devIndex { set; get; }
        public int cameraID { set; get; }
        public int displayCh { set; get; }
        public int sectionID { set; get; }
        /// <summary>
        /// timestamp is a uint, unlike the int properties, so it cannot hold negative values.
        /// </summary>
        public uint timestamp { set; get; }
        public int timeOut { set; get; }
        public string chTitle { set; get; }
        public string uid { set; get; }
    }
}
