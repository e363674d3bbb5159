/*
 * Checks that the logging set up by Launcher.AddServices follows the debug-logging flag saved in a
 * fresh config folder before the provider is built. The log file is read only after the provider
 * is disposed. The information line must appear in both cases, and the debug line only when the
 * flag was on.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using CydeLia.Core.ALDEREL;
using CydeLia.Core.Helpers;
using CydeLia.Launcher;

namespace LauncherTests;

public class LoggingTests
{
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void The_launcher_log_gets_debug_lines_only_with_debug_logging_on(bool debugLogging)
    {
        Paths.ConfigFolder = Temp.Folder("config");
        new ConfigHelper().SetDebugLogging(debugLogging);

        var services = new ServiceCollection();
        Launcher.AddServices(services);
        using (var provider = services.BuildServiceProvider())
        {
            var logger = provider.GetRequiredService<ILogger<LoggingTests>>();
            logger.LogDebug("a debug line");
            logger.LogInformation("an information line");
        }

        string log = File.ReadAllText(Paths.LauncherLog);
        Assert.Contains("an information line", log);
        Assert.Equal(debugLogging, log.Contains("a debug line"));
    }
}
