/*
 * Result envelope for JSON API calls that holds code, msg, data and optional error fields, plus
 * slots for the raw body, an exception type and a label; BaseJsonResult keeps only the response
 * fields.
 */
using Identity.Net.Utils;
using System;
using System.Text;
using Newtonsoft.Json;

namespace MELRAVAN.Common.Http
{
    public class JsonResult<T>
    {
        public int code { set; get; }
        public string msg { set; get; }
        public T data { set; get; }
        public string codeStr { set; get; }

        [JsonProperty("codeS")]
        public string codeS { set; get; }

        [JsonProperty("cause_code")]
        public string CauseCode { set; get; }

        [JsonProperty("error")]
        public string Error { get; set; }

        public string bodyStr { set; get; }

        public Type exceptionType { set; get; }

        /// <summary>
        /// Success means exactly code 1, and HasResponse is false only for code -1, so code 0 gives
        /// IsSuccess false but HasResponse true.
        /// </summary>
        public bool IsSuccess => code == 1;
        public bool HasResponse => code != -1;

        public string Tag { set; get; }

        public override string ToString()
        {
            if (code == 1)
            {
                // The label falls back from Tag to the name of T, and the success line leaves out
                // every error field.
                return $"{Tag ?? typeof(T)?.Name ?? "" } result, code: {code}, msg: {msg ?? ""}";
            }
            else 
            {
                var builder = new StringBuilder($"{Tag ?? typeof(T)?.Name ?? "" } result, code: {code}, msg: {msg}");
                // On failure, each optional field is appended only when it is non-empty, for
                // example "login result, code: 0, msg: x, codeS: E1", with any body on its own
                // last line.
                if (!TypeExtension.IsEmpty(codeS))
                {
                    builder.Append($", codeS: {codeS}");
                }
                if (!TypeExtension.IsEmpty(codeStr))
                {
                    builder.Append($", codeStr: {codeStr}");
                }
                if (!TypeExtension.IsEmpty(CauseCode))
                {
                    builder.Append($", cause_code: {CauseCode}");
                }
                if (!TypeExtension.IsEmpty(Error))
                {
                    builder.Append($", error: {Error}");
                }
                if (exceptionType != null) {
                    builder.Append($", exception: {exceptionType.Name}");
                }
                if(!TypeExtension.IsEmpty(bodyStr))
                {
                    builder.Append($"\nbody: {bodyStr}");
                }
                return builder.ToString();
            }
        }

        public JsonResult<T1> Convert<T1>()
        {
            // Copies the envelope into a result of another type, leaving data at the default for
            // T1.
            return new JsonResult<T1> { code = this.code, msg = this.msg, codeStr = this.codeStr,
            codeS = this.codeS, Error = this.Error, exceptionType = this.exceptionType, Tag = this.Tag };
        }
    }

    internal class BaseJsonResult<T>
    {
        /// <summary>
        /// Typing code as object lets deserialization accept it whether the JSON holds a number or
        /// a string.
        /// </summary>
        public object code { set; get; }
        public string msg { set; get; }
        public T data { set; get; }
        public string codeStr { set; get; }

        [JsonProperty("codeS")]
        public string codeS { set; get; }

        [JsonProperty("cause_code")]
        public string CauseCode { set; get; }

        [JsonProperty("error")]
        public string Error { get; set; }
    }
}
