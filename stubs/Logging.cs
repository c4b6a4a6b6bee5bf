// Stand-in for the Torritix framework logger, not the real one: it writes through Microsoft.Extensions.Logging.
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Torritix.Client.Framework.Common.Logging;

/// <summary>A fluent logger: each call logs and hands the logger back.</summary>
public sealed class Log(ILogger logger, string prefix = "")
{
    /// <summary>Where every log goes; a host may set its own.</summary>
    public static ILoggerFactory LoggerFactory { get; set; } = NullLoggerFactory.Instance;

    /// <summary>A logger for a category.</summary>
    public Log(string category) : this(LoggerFactory.CreateLogger(category))
    {
    }

    /// <summary>This logger.</summary>
    public Log L => this;

    /// <summary>A logger that names the calling method.</summary>
    public Log Method([CallerMemberName] string method = "") => new(logger, $"{prefix}{method}: ");

    /// <summary>A logger that names the given values.</summary>
    public Log Parameters(params object?[] values) => new(logger, $"{prefix}[{string.Join(", ", values)}] ");

    /// <summary>Logs the entrance to a method.</summary>
    public Log Entrance([CallerMemberName] string method = "") => Write(LogLevel.Trace, $"Entering {method}");

    /// <summary>Logs the exit from a method.</summary>
    public Log Exit([CallerMemberName] string method = "") => Write(LogLevel.Trace, $"Leaving {method}");

    /// <summary>Logs at trace level.</summary>
    public Log Trace(string message) => Write(LogLevel.Trace, message);

    /// <summary>Logs verbose detail.</summary>
    public Log Verbose(string message) => Write(LogLevel.Trace, message);

    /// <summary>Logs a message or an exception at debug level.</summary>
    public Log Debug(object? message) => Write(LogLevel.Debug, message?.ToString());

    /// <summary>Logs information.</summary>
    public Log Info(string message) => Write(LogLevel.Information, message);

    /// <summary>Logs a warning.</summary>
    public Log Warning(string message) => Write(LogLevel.Warning, message);

    /// <summary>Logs an error.</summary>
    public Log Error(string message) => Write(LogLevel.Error, message);

    /// <summary>Logs an error with its exception.</summary>
    public Log Error(Exception exception, string message) => Write(LogLevel.Error, $"{message}: {exception}");

    private Log Write(LogLevel level, string? message)
    {
        logger.Log(level, "{Message}", prefix + message);
        return this;
    }
}
