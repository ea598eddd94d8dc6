/*
 * Settings for outbox dispatch, inbox retention and cleanup, and processing locks, with defaults
 * in the property initializers. Validate checks each single-valued number and time span against
 * its lower bound: delays may be zero, while counts, intervals and timeouts must be at least 1 or
 * above zero. ResolveProcessingLockTimeout returns a per-type override when one is registered
 * under the exact full type name, else the general ProcessingLockTimeout.
 */
using System;
using System.Collections.Generic;

namespace Fake.Messaging;

public class MessagingOptions
{
    public int OutboxBatchSize { get; set; } = 100;

    public int OutboxMaxDegreeOfParallelism { get; set; } = 4;

    /// <summary>
    /// When on, a row modified within OutboxLockTimeout is not claimed by the dispatcher.
    /// </summary>
    public bool EnableZombieLockRecovery { get; set; }

    public TimeSpan OutboxLockTimeout { get; set; } = TimeSpan.FromMinutes(5);

    public TimeSpan OutboxStartupDelay { get; set; } = TimeSpan.FromSeconds(5);

    public TimeSpan OutboxScanInterval { get; set; } = TimeSpan.FromSeconds(5);

    public int InboxRetentionDays { get; set; } = 7;

    public TimeSpan InboxCleanupStartupDelay { get; set; } = TimeSpan.FromSeconds(30);

    public TimeSpan InboxCleanupInterval { get; set; } = TimeSpan.FromHours(1);

    /// <summary>
    /// How long a Consuming inbox row stays locked before another consumer may reclaim it.
    /// </summary>
    public TimeSpan ProcessingLockTimeout { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Per message type (full type name) overrides of ProcessingLockTimeout.
    /// </summary>
    public Dictionary<string, TimeSpan> ProcessingLockTimeouts { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// The lookup is ordinal and case-sensitive: a timeout registered for Shop.Order does not apply
    /// to shop.order, and a null type name gets ProcessingLockTimeout.
    /// </summary>
    public TimeSpan ResolveProcessingLockTimeout(string? typeName)
    {
        return typeName != null && ProcessingLockTimeouts.TryGetValue(typeName, out var timeout)
            ? timeout
            : ProcessingLockTimeout;
    }

    public void Validate()
    {
        Check(OutboxBatchSize >= 1, nameof(OutboxBatchSize));
        Check(OutboxMaxDegreeOfParallelism >= 1, nameof(OutboxMaxDegreeOfParallelism));
        Check(OutboxLockTimeout > TimeSpan.Zero, nameof(OutboxLockTimeout));
        Check(OutboxStartupDelay >= TimeSpan.Zero, nameof(OutboxStartupDelay));
        Check(OutboxScanInterval > TimeSpan.Zero, nameof(OutboxScanInterval));
        Check(InboxRetentionDays >= 1, nameof(InboxRetentionDays));
        Check(InboxCleanupStartupDelay >= TimeSpan.Zero, nameof(InboxCleanupStartupDelay));
        Check(InboxCleanupInterval > TimeSpan.Zero, nameof(InboxCleanupInterval));
        Check(ProcessingLockTimeout > TimeSpan.Zero, nameof(ProcessingLockTimeout));
    }

    /// <summary>
    /// Throws on the first failing check, so only that setting is named; for example
    /// OutboxBatchSize = 0 gives "MessagingOptions.OutboxBatchSize is out of range."
    /// </summary>
    private static void Check(bool valid, string name)
    {
        if (!valid)
        {
            throw new InvalidOperationException($"MessagingOptions.{name} is out of range.");
        }
    }
}
