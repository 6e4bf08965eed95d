using System;
using DalnoTra.Licensing;
using DalnoTra.Licensing.Internal;

namespace GarroZo
{
    /// <summary>
    /// Registered-to, e-mail and code of a console licence, with the result of the last Validate(),
    /// which asks the licensing library. A new object is not valid until it is validated.
    /// </summary>
    public class LicenseGroup
    {
        public string RegisteredTo { get; private set; }
        public string Email { get; private set; }
        public string Code { get; private set; }
        public bool Valid { get; private set; }
        public string Error { get; private set; }

        public LicenseGroup() : this("", "", "")
        {
        }

        public LicenseGroup(string registeredTo, string email, string code)
        {
            RegisteredTo = registeredTo;
            Email = email;
            Code = code;
            Error = "";
        }

        public LicenseGroup(LicenseGroup other) : this(other.RegisteredTo, other.Email, other.Code)
        {
            Valid = other.Valid;
            Error = other.Error;
        }

        public void Validate()
        {
            string error = LicensingAPI.ValidateLicenseCode(RegisteredTo, Email, Code, Config.ConsoleVersionMajor, Config.BuildDate);
            Error = error ?? "";
            Valid = error == null;
        }

        /// <summary>
        /// The code with all but its last four digits masked.
        /// </summary>
        public string CodeObscured
        {
            get
            {
                char[] c = (Code ?? "").ToCharArray();
                int digits = 0;
                for (int i = c.Length - 1; i >= 0; i--)
                    if (Char.IsLetterOrDigit(c[i]) && ++digits > 4)
                        c[i] = '*';
                return new string(c);
            }
        }

        // The fields below describe a valid code only; otherwise they are empty.
        private License Decoded { get { return Valid ? new License(RegisteredTo, Email, Code) : null; } }

        public string Product
        {
            get
            {
                License l = Decoded;
                return l == null ? "" : l.LicenseProductId == ProductId.AnyProduct ? "Any Product" : l.LicenseProductId.ToString();
            }
        }

        public string Version
        {
            get
            {
                License l = Decoded;
                return l == null ? "" : l.MajorVersion == 0 ? "Any Version" : String.Format("v{0}.x", l.MajorVersion);
            }
        }

        public string Expires
        {
            get
            {
                License l = Decoded;
                return l == null ? "" : l.ExpirationDate == DateTime.MaxValue ? "Never Expires" : l.ExpirationDate.ToShortDateString();
            }
        }

        public string Upgrades
        {
            get
            {
                License l = Decoded;
                return l == null ? "" : l.UpgradeExpirationDate == DateTime.MaxValue ? "Forever" : l.UpgradeExpirationDate.ToShortDateString();
            }
        }
    }
}
