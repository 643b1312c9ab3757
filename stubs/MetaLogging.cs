// Stand-in for the maker's logging library (SolviDor.Logging), which is not to be had: writes to standard error.
using System;

namespace SolviDor.Logging;

public class MetaLogging
{
    private static readonly MetaLogging instance = new();

    public static MetaLogging Instance() => instance;

    public void LogError(string message, Exception ex) => Console.Error.WriteLine($"ERROR {message}: {ex}");
}
