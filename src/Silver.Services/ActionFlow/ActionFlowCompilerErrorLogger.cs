/*
 * Writes each compiler failure to its own indented JSON file in an ActionFlowLogs folder under the
 * application path, or under the process base directory when no path is set. Plain facts are
 * written directly, and the action, the input specification and the validation results are
 * serialized whole. File names come from a strictly rising local timestamp. Every failure inside
 * Log is swallowed.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Silver.Core;

namespace Silver.Services.ActionFlow;

public sealed class ActionFlowCompilerErrorLogger : IActionFlowCompilerErrorLogger
{
    private const string LogDirectoryName = "ActionFlowLogs";
    private const string FilePrefix = "ActionCompilerErrorLog-";
    private static readonly object FileNameLock = new();
    /// <summary>
    /// The last tick count handed out; it is read and written only under FileNameLock.
    /// </summary>
    private static long lastTimestampTicks;
    /// <summary>
    /// Nulls are left out and reference loops are skipped instead of throwing. $type is written
    /// where a value's runtime type differs from its declared type.
    /// </summary>
    private static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings
    {
        Formatting = Formatting.Indented,
        NullValueHandling = NullValueHandling.Ignore,
        ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
        TypeNameHandling = TypeNameHandling.Auto
    });

    public void Log(ActionFlowCompilerErrorContext context)
    {
        if (context == null)
            return;

        try
        {
            var root = GlobalConfiguration.Instance?.PhysicalApplicationPath;
            if (string.IsNullOrWhiteSpace(root))
                root = AppDomain.CurrentDomain.BaseDirectory;

            var directory = Path.Combine(root, LogDirectoryName);
            Directory.CreateDirectory(directory);

            var timestamp = NextTimestamp();
            var path = Path.Combine(directory, FilePrefix + timestamp.ToString("yyyyMMdd-HHmmss-fffffff") + ".json");
            var document = CreateDocument(context, timestamp);

            // CreateNew throws rather than overwrite an existing file, and the catch below absorbs
            // that.
            using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
            using var writer = new StreamWriter(stream);
            using var json = new JsonTextWriter(writer) { Formatting = Formatting.Indented };
            document.WriteTo(json);
        }
        catch
        {
            // Diagnostic logging must never mask the compiler exception that is already being handled.
        }
    }

    private static JObject CreateDocument(ActionFlowCompilerErrorContext context, DateTime timestamp)
    {
        var document = new JObject
        {
            ["timestamp"] = timestamp,
            ["timestampUtc"] = timestamp.ToUniversalTime(),
            ["operation"] = context.Operation,
            ["failureMessage"] = context.FailureMessage ?? context.Exception?.Message,
            ["exceptionType"] = context.Exception?.GetType().FullName,
            ["exception"] = context.Exception?.ToString(),
            ["inputYaml"] = context.InputYaml,
            ["actionType"] = context.Action?.GetType().FullName,
            ["actionName"] = context.Action?.Name,
            ["actionId"] = context.Action?.ActionId
        };

        AddSerializedValue(document, "action", context.Action);
        AddSerializedValue(document, "inputSpecification", context.InputSpecification);
        AddSerializedValue(document, "validationResults", context.ValidationResults);
        return document;
    }

    /// <summary>
    /// A value that fails to serialize is stored as, for example, actionSerializationError with the
    /// exception message, so one bad object does not lose the rest of the document.
    /// </summary>
    private static void AddSerializedValue(JObject document, string propertyName, object value)
    {
        if (value == null)
            return;

        try
        {
            document[propertyName] = JToken.FromObject(value, Serializer);
        }
        catch (Exception exception)
        {
            document[propertyName + "SerializationError"] = exception.Message;
        }
    }

    /// <summary>
    /// Returns the current local time, or one tick past the last value if the clock has not moved.
    /// Two calls in the same tick T get T and T+1, which differ in the last fffffff digit of the
    /// file name.
    /// </summary>
    private static DateTime NextTimestamp()
    {
        lock (FileNameLock)
        {
            var timestamp = DateTime.Now;
            var ticks = Math.Max(timestamp.Ticks, lastTimestampTicks + 1);
            lastTimestampTicks = ticks;
            return new DateTime(ticks, DateTimeKind.Local);
        }
    }
}
