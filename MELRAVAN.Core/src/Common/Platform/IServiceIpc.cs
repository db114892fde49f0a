/*
 * Sends STDMessageType messages either without a reply through Send or through SendAndWait, which
 * returns the reply as a string-keyed dictionary.
 */
using System.Collections.Generic;
using MELRAVAN.Common.Pipes;

namespace MELRAVAN.Common.Platform
{
    public interface IServiceIpc
    {
        void Send(STDMessageType type, object data);
        IDictionary<string, object> SendAndWait(STDMessageType type, object data);
    }
}
