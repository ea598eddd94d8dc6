/*
 * Runs as a hosted background loop that deletes Succeeded inbox entries older than the configured
 * retention. After the options are validated and the startup delay has passed, it runs one cleanup
 * pass per interval until the host stops. Each pass creates its own DI scope, so every pass uses a
 * fresh DbContext. A failing pass is logged and the loop continues to the next interval.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Fake.Messaging.EntityFrameworkCore;

public class MessagingInboxCleanupBackgroundService : BackgroundService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<MessagingInboxCleanupBackgroundService> _logger;
    private readonly MessagingOptions _options;

    public MessagingInboxCleanupBackgroundService(
        IServiceProvider serviceProvider,
        IOptions<MessagingOptions> options,
        ILogger<MessagingInboxCleanupBackgroundService> logger)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
        // The options value is read once here, so later configuration changes are not seen by the
        // running loop.
        _options = options.Value;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _options.Validate();
        _logger.LogInformation(
            "Messaging Inbox Cleanup starting. RetentionDays={RetentionDays}, Interval={Interval}",
            _options.InboxRetentionDays,
            _options.InboxCleanupInterval);

        // If shutdown is requested during this delay or the interval delay, Task.Delay throws and
        // ExecuteAsync ends.
        await Task.Delay(_options.InboxCleanupStartupDelay, stoppingToken);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Exceptions from a pass are caught so that one failure, such as the database
                // being unavailable, does not stop the service; the next attempt comes after the
                // interval.
                await CleanupAsync(stoppingToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error occurred while cleaning up inbox records.");
            }

            await Task.Delay(_options.InboxCleanupInterval, stoppingToken);
        }
    }

    private async Task CleanupAsync(CancellationToken cancellationToken)
    {
        // A scope per pass gives a fresh DbContext and disposes it when the pass ends, while the
        // service itself is long-lived.
        await using var scope = _serviceProvider.CreateAsyncScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<MessagingDbContext>();

        // With a retention of 7 days, the cutoff is the current UTC time minus 7 days, and only
        // entries processed before that are removed.
        var cutoff = DateTime.UtcNow.AddDays(-_options.InboxRetentionDays);

        // ExecuteDeleteAsync runs one set-based delete in the database without loading any
        // entities; entries in Failed, NoHandler and Consuming states are kept.
        var deleted = await dbContext.InboxMessages
            .Where(e => e.State == MessageInboxState.Succeeded && e.ProcessedTime < cutoff)
            .ExecuteDeleteAsync(cancellationToken);

        if (deleted > 0)
        {
            _logger.LogInformation("Cleaned up {DeletedCount} old inbox records", deleted);
        }
    }
}
