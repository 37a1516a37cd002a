/*
 * Wraps a six-byte hardware address that can be built from raw bytes or from hex text, keeps its
 * own copy of the bytes, and compares and hashes by content.
 */
using System;
using System.Linq;

namespace QUATELIN
{
    public class MacAddress : IEquatable<MacAddress>
    {
        public const int MAC_ADDRESS_LENGTH = 6;

        private byte[] _address = new byte[MAC_ADDRESS_LENGTH];

        /// <summary>
        /// Returns a clone, so callers can change the array they receive without altering this
        /// address.
        /// </summary>
        public byte[] Bytes { get
            {
                return (byte[])this._address.Clone();
            } }

        public MacAddress(byte[] address)
        {
            if (address.Length != MAC_ADDRESS_LENGTH)
                throw new InvalidMacAddressFormat();

            address.CopyTo(this._address, 0);
        }

        /// <summary>
        /// Colons are stripped before the length check, so "01:23:45:67:89:AB" becomes 12 hex
        /// digits and parses to six bytes, while "01-23-45-67-89-AB" stays 17 characters and is
        /// rejected; a non-hex pair makes Convert.ToByte throw, which is rethrown as
        /// InvalidMacAddressFormat.
        /// </summary>
        public MacAddress(string address)
        {
            string addressString = address.Replace(":", "");

            if (addressString.Length != MAC_ADDRESS_LENGTH * 2)
                throw new InvalidMacAddressFormat();

            try
            {
                for (int i = 0; i < MAC_ADDRESS_LENGTH; i++)
                {
                    string hxByte = addressString.Substring(i * 2, 2);
                    this._address[i] = Convert.ToByte(hxByte, 16);
                }
            }
            catch (Exception)
            {
                throw new InvalidMacAddressFormat();
            }
        }

        public override string ToString()
        {
            return Utils.GetMacAddressString(this._address).ToUpper();
        }

        public override bool Equals(object obj)
        {
            return (obj is MacAddress) && Equals(obj as MacAddress);
        }

        public bool Equals(MacAddress other)
        {
            return other != null && this._address.SequenceEqual(other._address);
        }

        /// <summary>
        /// Hashes the uppercase text form, which is built from the same bytes that Equals compares.
        /// </summary>
        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }
    }

    public class InvalidMacAddressFormat : System.Exception
    {
        public InvalidMacAddressFormat() { }
    }

}
