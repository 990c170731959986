using System.IO;
using Serilog;

namespace Diablo09Launcher.Core;

public static class AppLog
{
    /// <summary>From now on the log is written to launcher.log in the given folder.</summary>
    public static void AttachTo(string directory)
    {
        Log.CloseAndFlush();
        Log.Logger = new LoggerConfiguration()
            .WriteTo.File(Path.Combine(directory, "launcher.log"))
            .CreateLogger();
    }
}
