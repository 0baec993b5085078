/*
 * Holds one three-axis reading, X, Y and Z as doubles, with an unsigned timestamp, all settable
 * after construction.
 */
namespace MelbeFen.GarvoZo
{
    public class GSensorData
    {
        public GSensorData(double _gx, double _gy, double _gz, ulong _timeStamp)
        {
            X = _gx;
            Y = _gy;
            Z = _gz;
            TimeStamp = _timeStamp;
        }
        public double X { set; get; }
        public double Y { set; get; }
        public double Z { set; get; }
        public ulong TimeStamp { set; get; }
    }
}
