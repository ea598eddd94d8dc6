/*
 * Runs the outbox dispatcher on a timer for the life of the host. It validates options, waits the
 * startup delay, then alternates a pending-message scan with a pause of OutboxScanInterval until
 * stopping is requested.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Fake.Messaging.EntityFrameworkCore;

public class OutboxDispatcherBackgroundService : BackgroundService
{
    private readonly OutboxDispatcher _dispatcher;
    private readonly ILogger<OutboxDispatcherBackgroundService> _logger;
    private readonly MessagingOptions _options;

    public OutboxDispatcherBackgroundService(
        OutboxDispatcher dispatcher,
        IOptions<MessagingOptions> options,
        ILogger<OutboxDispatcherBackgroundService> logger)
    {
        _dispatcher = dispatcher;
        _logger = logger;
        _options = options.Value;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _options.Validate();

        _logger.LogInformation(
            "Messaging Outbox Dispatcher starting. ScanInterval={ScanInterval}, BatchSize={BatchSize}",
            _options.OutboxScanInterval,
            _options.OutboxBatchSize);

        await Task.Delay(_options.OutboxStartupDelay, stoppingToken);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await _dispatcher.DispatchPendingAsync(stoppingToken);
            }
            catch (Exception ex)
            {
                // Scan errors are logged and swallowed so that one failing pass does not end the
                // loop, and the next pass follows after the usual interval.
                _logger.LogError(ex, "Error occurred while dispatching outbox messages.");
            }

            // Cancelling stoppingToken during either delay throws OperationCanceledException out
            // of ExecuteAsync. That is how the loop usually ends, because the while check only
            // sees a stop that arrives between passes.
            await Task.Delay(_options.OutboxScanInterval, stoppingToken);
        }
    }
}
