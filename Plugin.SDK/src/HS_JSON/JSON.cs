using System;

using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace Plugin.SDK.HS_JSON {
    public static class JSON {

        /// <summary>
        /// Check Json String Vaild Format
        /// </summary>
        /// <param name="json">The Json String.</param>
        /// <returns>Return boolean,if format is fromat return true,else return false</returns>
        public static bool isValidJson(this string json) {
            if (String.IsNullOrWhiteSpace(json)) {
                return false;
            }
            // Trimming first lets leading or trailing whitespace pass the bracket check.
            json = json.Trim();
            bool result;
            // Only text wrapped in braces or brackets can pass. A bare value such as 42 or true
            // returns false even though JToken.Parse would read it.
            if (json.StartsWith("{") && json.EndsWith("}") ||json.StartsWith("[")&& json.EndsWith("]")) { //For object & array
                try
                {
                    var obj = JToken.Parse(json);
                    result = true;
                }
                catch (JsonReaderException jex)
                {
                    //Exception in parsing json
                    result = false;
                }
                catch (Exception ex)
                {
                    //some other exception
                    result = false;
                }
            }
            else
            {
                return false;
            }
            return result;
        }


        /// <summary>
        /// Converts to JSon object to DotNet class.
        /// </summary>
        /// <typeparam name="T">The class to use</typeparam>
        /// <param name="jsonFormat">The Json string format.</param>
        /// <returns>The class</returns>
        public static T JsonStringToObject<T>(string jsonFormat) where T : new() {
            // The new() constraint only restricts T; the JSON text null still yields default(T).
            return JsonConvert.DeserializeObject<T>(jsonFormat);
        }

        /// <summary>
        /// Converts dotent class to JSon.
        /// </summary>
        /// <typeparam name="T">The class to use.</typeparam>
        /// <param name="classData">The class.</param>
        /// <returns>System.String.</returns>
        public static string ObjectToJsonString<T>(T classData) where T : new() {
            return JsonConvert.SerializeObject(classData);
        }

        public static dynamic JsonStringToDynamicObject(this string json) {
            // Invalid text throws JsonReaderException here rather than returning false. The result
            // is a JToken, so member access is resolved at run time.
            return JToken.Parse(json);
        }
    }
}
