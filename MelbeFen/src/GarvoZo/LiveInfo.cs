/*
 * Carries connection and display settings for one channel as a serializable mutable object. The
 * constructor copies its eight arguments and sets devIndex to 0 itself.
 */
using System;

namespace MelbeFen.GarvoZo
{
    /// <summary>
    /// Marks the type for runtime serialization, which stores the compiler-generated backing field
    /// of each property.
    /// </summary>
    [Serializable]
    public class LiveInfo
    {
        public LiveInfo(
            string _ip, 
            string _gateway, 
            int _port, 
            int _cameraID,
            int _displayCH, 
            int _timeOut, 
            string _chTitle, 
            string _uid)
        {
            this.ip = _ip;
            this.gateway = _gateway;
            this.port = _port;
            // devIndex has no constructor parameter, so it always starts at 0 and must be set
            // afterwards if another value is needed.
            this.devIndex = 0;
            this.cameraID = _cameraID;
            this.displayCh = _displayCH;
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
        public int timeOut { set; get; }        
        public string chTitle { set; get; }
        public string uid { set; get; }
    }
}
