/*
 * Stores a pin string for each host, which can be read, set or cleared.
 */
namespace MELRAVAN.Common.ConsoleConnection
{
    internal interface IConsolePinStore
    {
        string GetPin(string host);
        void SetPin(string host, string pin);
        void ClearPin(string host);
    }
}
