/*
 * Prefixes each message with its source in brackets and forwards it to the front API log at Info
 * or Error level.
 */
using Resto.Front.Api;
using System;

namespace Get.Front.Jalrevex
{
    public class PluginLogger
    {
        public static void Info(string source, string message)
        {
            PluginContext.Log.Info($" - [{source}] - {message}");
        }

        public static void Error(string source, string message, Exception ex)
        {
            PluginContext.Log.Error($" - [{source}] - {message}", ex);
        }
    }
}
