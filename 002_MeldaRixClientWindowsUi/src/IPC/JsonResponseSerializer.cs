/*
 * Builds the compact JSON replies sent back over the IPC pipe. Every reply is one object whose
 * "response" member holds the result code as a number and as its enum name, written by
 * AppendCommandResponse. Each From* method then adds at most one extra member: path, badge,
 * allowedActions or url. For example, FromPath(SfResult.SfSuccess, "") gives
 * {"response":{"SfResult":n,"SfResult_txt":"SfSuccess"},"path":""}, where n is the code's numeric
 * value.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using MeldaRix.Client.Windows.Cbfs.Badge;
using MeldaRix.Client.Windows.Ui.Enums;

namespace MeldaRix.Client.Windows.Ui.IPC
{
    static class JsonResponseSerializer
    {
        /// <summary>
        /// Result-only reply, used when there is nothing else to report, such as for an unparseable
        /// request.
        /// </summary>
        public static string FromResult(SfResult result)
        {
            StringBuilder stringBuilder = new StringBuilder();
            using (var stringWriter = new StringWriter(stringBuilder))
            {
                using (var jsonWriter = new JsonTextWriter(stringWriter))
                {
                    jsonWriter.WriteStartObject();
                    jsonWriter.WritePropertyName("response");
                    AppendCommandResponse(jsonWriter, result);
                    jsonWriter.WriteEndObject();
                    // The text is read after WriteEndObject has closed the outer object, so the
                    // builder already holds the complete JSON.
                    return stringBuilder.ToString();
                }
            }
        }

        public static string FromPath(SfResult result, string path)
        {
            StringBuilder stringBuilder = new StringBuilder();
            using (var stringWriter = new StringWriter(stringBuilder))
            {
                using (var jsonWriter = new JsonTextWriter(stringWriter))
                {
                    jsonWriter.WriteStartObject();
                    jsonWriter.WritePropertyName("response");
                    AppendCommandResponse(jsonWriter, result);
                    jsonWriter.WritePropertyName("path");
                    // A null path is written as JSON null.
                    jsonWriter.WriteValue(path);
                    jsonWriter.WriteEndObject();
                    return stringBuilder.ToString();
                }
            }
        }

        public static string FromBadge(SfResult result, Badges badge)
        {
            StringBuilder stringBuilder = new StringBuilder();
            using (var stringWriter = new StringWriter(stringBuilder))
            {
                using (var jsonWriter = new JsonTextWriter(stringWriter))
                {
                    jsonWriter.WriteStartObject();
                    jsonWriter.WritePropertyName("response");
                    AppendCommandResponse(jsonWriter, result);
                    jsonWriter.WritePropertyName("badge");
                    // Enums are sent as their integer values, so the peer must use the same
                    // numbering.
                    jsonWriter.WriteValue((int)badge);
                    jsonWriter.WriteEndObject();
                    return stringBuilder.ToString();
                }
            }
        }

        public static string FromAllowedAction(SfResult result, ContextMenuAction allowedActions)
        {
            StringBuilder stringBuilder = new StringBuilder();
            using (var stringWriter = new StringWriter(stringBuilder))
            {
                using (var jsonWriter = new JsonTextWriter(stringWriter))
                {
                    jsonWriter.WriteStartObject();
                    jsonWriter.WritePropertyName("response");
                    AppendCommandResponse(jsonWriter, result);
                    jsonWriter.WritePropertyName("allowedActions");
                    jsonWriter.WriteValue((int)allowedActions);
                    jsonWriter.WriteEndObject();
                    return stringBuilder.ToString();
                }
            }
        }

        public static string FromUrl(SfResult result, string url)
        {
            StringBuilder stringBuilder = new StringBuilder();
            using (var stringWriter = new StringWriter(stringBuilder))
            {
                using (var jsonWriter = new JsonTextWriter(stringWriter))
                {
                    jsonWriter.WriteStartObject();
                    jsonWriter.WritePropertyName("response");
                    AppendCommandResponse(jsonWriter, result);
                    jsonWriter.WritePropertyName("url");
                    jsonWriter.WriteValue(url);
                    jsonWriter.WriteEndObject();
                    return stringBuilder.ToString();
                }
            }
        }

        /// <summary>
        /// Writes a nested object rather than a plain value. The code is cast to UInt32, and
        /// ToString gives the member name, or digits for a value that has no named member.
        /// </summary>
        static void AppendCommandResponse(JsonWriter jsonWriter, SfResult result)
        {
            jsonWriter.WriteStartObject();
            jsonWriter.WritePropertyName("SfResult");
            jsonWriter.WriteValue((UInt32)result);
            jsonWriter.WritePropertyName("SfResult_txt");
            jsonWriter.WriteValue(result.ToString());
            jsonWriter.WriteEndObject();
        }
    }
}
