using System;

namespace GarroZo {

    /// <summary>Error raised by the console application.</summary>
    /// 
    public class ConsoleException : ApplicationException {

        /// <summary>Construct an exception with the given message.</summary>
        /// <param name="TheMessage">Description of the error.</param>
        /// 
        public ConsoleException(string TheMessage) : base(TheMessage) {
        }
    }
}
