/*
 * Holds the outcome of a signing request: either an error message flagged by IsResponseError, or a
 * result object returned by the controller's endpoints.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NorleBex
{
    public class EISResponse
    {

        private bool isResponseError;

        private string error;

        private object result;

        /// <summary>
        /// The factories set only one of error or result, so the other keeps its default of null.
        /// </summary>
        public static EISResponse ErrorResponse(string error)
        {
            return new EISResponse()
            {
                isResponseError = true,
                error = error
            };
        }

        public static EISResponse SuccessResponse(object result)
        {
            return new EISResponse()
            {
                isResponseError = false,
                result = result
            };
        }

        public bool IsResponseError { get => isResponseError; set => isResponseError = value; }

        public string Error { get => error; set => error = value; }

        public object Result { get => result; set => result = value; }
    }
}
