/*
 * Raised when two addresses of different families are compared; AddressFamily keeps the first
 * operand's family and Other keeps the second's.
 */
using System.Net.Sockets;

namespace MELRAVAN.Common.Network.Exceptions
{
    public class AddressFamilyMismatchException : IPNetworkException
    {
        public AddressFamily AddressFamily { get; private set; }

        public AddressFamily Other { get; private set; }

        public AddressFamilyMismatchException(AddressFamily addressFamily, AddressFamily other)
            : base("AddressFamily mismatch")
        {
            AddressFamily = addressFamily;
            Other = other;
        }
    }
}
