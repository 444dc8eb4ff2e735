using System.Diagnostics.CodeAnalysis;
using Serilog;
using Serilog.Expressions;
using Serilog.Formatting.Json;
using Serilog.Sinks.File;
using Serilog.Events;
using Serilog.Sinks.Http;
using Utility;

namespace Dramevik.Cloud.DataTypes
{
    //Following the Microsoft Privacy Statement (https://privacy.microsoft.com/en-US/privacystatement):
    internal enum PrivacySetting {
        UsagePlusModelData, //We collect usage + Error & Model data
        Usage, //We collect usage & Error data
        NoLogging //We collect no logging data
    }
}
