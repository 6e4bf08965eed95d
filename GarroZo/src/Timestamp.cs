/*
 * Pairs a DateTime with an integer that orders entries sharing the same time. CompareTo sorts by
 * time first and breaks ties with RelativeOrder; comparing with a non-Timestamp throws on the
 * cast.
 */
using System;
namespace GarroZo
	{
	public class Timestamp : IComparable
		{
    public DateTime TheDateTime { get; private set ; }
    public int RelativeOrder { get; private set ; }
    public Timestamp (DateTime TheDateTime, int TheRelativeOrder)
      {
      this.TheDateTime = TheDateTime;
      this.RelativeOrder = TheRelativeOrder;
      }

    public int CompareTo (object TheObj)
      {
      Timestamp other = (Timestamp) TheObj;
      int i = TheDateTime.CompareTo (other.TheDateTime);
      if (i == 0)
        return RelativeOrder.CompareTo(other.RelativeOrder);
      return i;
      }
    public override string ToString()
      {
      return TheDateTime+" : "+RelativeOrder;
      }
		} // End class definition
	} // End namespace
