/*
 * Rejects any request: logs the call and replies Result false with a message built from the
 * description and owner stream. The request data is ignored.
 */
using System.Collections.Generic;

namespace MELRAVAN.Daemon.Linux.Handlers
{
    internal sealed class NotImplementedHandler : IRequestHandler
    {
        private readonly string _ownerStream;
        private readonly string _description;

        public NotImplementedHandler(string ownerStream, string description)
        {
            _ownerStream = ownerStream;
            _description = description;
        }

        /// <summary>
        /// Unlike the other handlers' replies, this one sets no UserDeclined key.
        /// </summary>
        public System.Collections.Generic.IDictionary<string, object> Handle(string dataJson)
        {
            Log.Info($"not-implemented handler invoked: {_description} (owned by {_ownerStream})");
            Dictionary<string, object> dict = new Dictionary<string, object>();
            dict["Result"] = false;
            dict["Message"] = _description + ": not implemented in Linux daemon yet (" + _ownerStream + ").";
            return dict;
        }
    }
}
