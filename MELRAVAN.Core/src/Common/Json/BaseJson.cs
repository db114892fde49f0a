/*
 * Serializes derived objects to JSON through Json.NET, including their own properties.
 */
using Newtonsoft.Json;

namespace MELRAVAN.Common.Json
{
    public abstract class BaseJson
    {
        public string ToSerial()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
