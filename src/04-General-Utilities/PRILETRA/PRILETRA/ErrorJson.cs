/*
 * Serializes a command reply as a JSON object with action, result and message fields. The result
 * enum is written by name, so clients see the strings "Success" or "Failure".
 */
using Newtonsoft.Json;

namespace PRILETRA
{
    internal class ErrorJson
    {
        public enum ResultStatus
        {
            Success,
            Failure
        }

        static string action { get; set; }
        static ResultStatus result { get; set; }
        static string message { get; set; }

        public static string CreateJson(string action, ResultStatus result, string message)
        {
            var construct = new
            {
                action = action,
                result = result.ToString(),
                message = message
            };
            return JsonConvert.SerializeObject(construct);
        }

    }
}
