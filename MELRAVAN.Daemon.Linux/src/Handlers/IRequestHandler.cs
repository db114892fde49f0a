/*
 * Handler contract: JSON request text in, reply fields or null out.
 */
using System.Collections.Generic;

namespace MELRAVAN.Daemon.Linux.Handlers
{
    internal interface IRequestHandler
    {
        IDictionary<string, object> Handle(string dataJson);
    }
}
