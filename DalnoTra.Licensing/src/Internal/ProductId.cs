using System;

namespace DalnoTra.Licensing.Internal
{
    ///<summary>
    /// Specifies which product is going to be used
    ///</summary>
    public enum ProductId
    {
        /// <summary>
        /// Any license is acceptable for enabling.
        /// This option will load any valid license, regardless of its ProductId.
        /// </summary>
        AnyProduct = 0,

        /// <summary>
        /// Console tools
        /// </summary>
        Console = 1,
    };
}
