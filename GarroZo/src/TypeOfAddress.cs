using System;

namespace GarroZo
{
    /// <summary>
    /// Type of Address when added to WatchDog
    /// </summary>
    public enum TypeOfAddress
    {
        /// <summary>
        /// HTTP is implicitly zero, so an unset address type reads as HTTP.
        /// </summary>
        HTTP,
        HTTPS
    }
}
