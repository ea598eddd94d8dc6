/*
 * One page of admin query results, with the total count beside the page's position and size.
 */
using System.Collections.Generic;

namespace Fake.Messaging.Admin;

public record MessagingPagedResult<T>(IReadOnlyList<T> Items, int TotalCount, int PageIndex, int PageSize);
