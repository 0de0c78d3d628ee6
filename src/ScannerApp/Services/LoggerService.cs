/*
 * Prefixes each message with a local HH:mm:ss timestamp, writes it to the console, and raises the
 * matching static event with the same formatted line. Error and Success also colour the console
 * line red or green. Event handlers run synchronously on the caller's thread, so an exception
 * thrown by a handler reaches the code that called the log method.
 */
using System;

namespace TalleTro.ScannerApp.Services;

public static class LoggerService
{
    public static event Action<string>? OnLog;
    public static event Action<string>? OnError;
    public static event Action<string>? OnSuccess;

    public static void Log(string message)
    {
        var line = $"{DateTime.Now:HH:mm:ss} | {message}";
        Console.WriteLine(line);
        OnLog?.Invoke(line);
    }

    public static void Error(string message, Exception? ex = null)
    {
        var line = $"{DateTime.Now:HH:mm:ss} | ERROR: {message}";
        if (ex != null)
        {
            // The exception's ToString output, including its stack trace, goes on the following
            // lines.
            line += $"\n{ex}";
        }
        Console.ForegroundColor = ConsoleColor.Red;
        Console.WriteLine(line);
        Console.ResetColor();
        OnError?.Invoke(line);
    }

    public static void Success(string message)
    {
        var line = $"{DateTime.Now:HH:mm:ss} | ✓ {message}";
        Console.ForegroundColor = ConsoleColor.Green;
        Console.WriteLine(line);
        Console.ResetColor();
        OnSuccess?.Invoke(line);
    }
}
