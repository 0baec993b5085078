/*
 * Holds six values as a plain mutable object: the constructor copies each argument into the
 * property of the same name, and no member checks or derives anything.
 */
namespace MelbeFen.GarvoZo
{
    public class DashboardData
    {
        public DashboardData(double _Lat, double _Lng, double _Alt, double _Speed, int _Head, int _Fix)
        {
            this.Lat = _Lat;
            this.Lng = _Lng;
            this.Alt = _Alt;
            this.Speed = _Speed;
            this.Head = _Head;
            this.Fix = _Fix;
        }

        /// <summary>
        /// Every property has a public setter, so any value given to the constructor can be
        /// replaced later.
        /// </summary>
        public double Lat { set; get; }
        public double Lng { set; get; }
        public double Alt { set; get; }
        public double Speed { set; get; }
        public int Head { set; get; }
        public int Fix { set; get; }
    }
}
