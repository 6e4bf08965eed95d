/*
 * Declares an ApplicationException subtype that carries only a message string.
 */
using System;

namespace GarroZo
{
	public class ClimateAddrException : ApplicationException
	{
		public ClimateAddrException(string TheMessage) : base(TheMessage)
		{
		}
	}
}
