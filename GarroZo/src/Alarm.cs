/*
 * Holds four integer alarm settings (location, trip action, trip type and trip value), which are
 * set once in the constructor and can't be changed from outside afterwards.
 */
using System;

namespace GarroZo
{
    public class Alarm
    {
        public Alarm(int al, int ta, int tt, int tv)
        {
            this.AlarmLocation = al;
            this.TripAction = ta;
            this.TripType = tt;
            this.TripValue = tv;
        }
	    public Int32 AlarmLocation { get; private set; }
	    public Int32 TripAction { get; private set; }
	    public Int32 TripType { get; private set; }
	    public Int32 TripValue { get; private set; }

    }
    
}
