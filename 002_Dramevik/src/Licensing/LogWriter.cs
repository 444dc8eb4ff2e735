using Serilog;
using Serilog.Events;
using App.Text;

namespace Licensing;

internal static class LogWriter
{
    private static void Write(LogEventLevel severity, Exception? e, string context, string message, params object[] propertyValues)
    {
        // Note: theoretically we may have some interference of execution, since the context number is taken from random
        // This issue can cause trouble only if many threads write into the logger and at least two of them commit same random number as context
        // This is very unlikely due to relatively small number of context values available and their little influence on the log messages
        // On the other hand, this may lead to mixing the messages from two different threads if the context happens to be the same

        Log.ForContext(StringTable.GetText75(), new Random().Next(0, 1000), false)
           .ForContext(StringTable.GetText76(), StringTable.GetText77(), false)
           .Write(severity, e, StringTable.GetText78() + message, (new object[]{ context }).Concat(propertyValues).ToArray());
    }

    internal static void LogInfo(string context, string message, params object[] propertyValues)
    {
        Write(LogEventLevel.Information, null, context, message, propertyValues);
    }

    internal static void LogError(string context, string message, params object[] propertyValues)
    {
        Write(LogEventLevel.Error, null, context, message, propertyValues);
    }

    internal static void LogException(Exception e, string context, string message, params object[] propertyValues)
    {
        Write(LogEventLevel.Error, e, context, message, propertyValues);
    }

    internal static string? EncryptValue(string source)
    {
        if (string.IsNullOrWhiteSpace(source))
            return source;

        var anonId = AppHost.Current()?.ProfileStorage()?.LogEncryptionKey();
        
        try
        {
            return AesCrypto.Encrypt(source, anonId);
        }
        catch
        {
            return StringTable.GetText79();
        }
    }
}
