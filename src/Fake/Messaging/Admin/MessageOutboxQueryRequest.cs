using System;

namespace Fake.Messaging.Admin;

public class MessageOutboxQueryRequest
{
    public MessageKind? Kind { get; set; }

    public MessageOutboxState? State { get; set; }

    public Guid? MessageId { get; set; }

    public string? Destination { get; set; }

    /// <summary>Full type name, or the short name after its last dot.</summary>
    public string? TypeName { get; set; }

    public string? TransactionId { get; set; }

    public string? Content { get; set; }

    /// <summary>A message id (whole or in part) or part of a transaction id.</summary>
    public string? Keyword { get; set; }

    public DateTime? From { get; set; }

    public DateTime? To { get; set; }

    public int? MinTimesSent { get; set; }

    public int? MaxTimesSent { get; set; }

    /// <summary>1-based.</summary>
    public int PageIndex { get; set; } = 1;

    public int PageSize { get; set; } = 20;
}
