/*
 * Deserializes JSON with Newtonsoft.Json, returning default for null input and marking each
 * deserialization error as handled.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
namespace ObroLio.Resources.Helper
{
    public static class JsonOperation
    {
        /// <summary>
        /// 反序列化Json文本
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="value"></param>
        /// <returns></returns>
        public static T? DeserializeObject<T>(string value)
        {
            if (value == null)
            {
                return default;
            }
            return JsonConvert.DeserializeObject<T>(value, new JsonSerializerSettings
            {
                Error = HandleDeserializationError
            });
        }

        private static void HandleDeserializationError(object? sender, ErrorEventArgs errorArgs)
        {
            var currentError = errorArgs.ErrorContext.Error.Message;
            // Marking the error handled lets the serializer continue instead of throwing, so
            // callers such as BoxDecrypt can get null or a partly filled object and must check for
            // it.
            errorArgs.ErrorContext.Handled = true;
        }
    }
}
