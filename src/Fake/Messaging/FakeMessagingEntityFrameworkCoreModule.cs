/*
 * Registers the Entity Framework Core implementations of the messaging services, using Replace so
 * that they override any earlier registration of the same service type. The outbox and inbox
 * interfaces forward to their store registrations. The outbox dispatcher is one shared singleton.
 * Two hosted services are added: one dispatches the outbox and one cleans up the inbox.
 */
using System;
using Fake.EntityFrameworkCore;
using Fake.Messaging.EntityFrameworkCore;
using Fake.Modularity;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;

namespace Fake.Messaging;

[DependsOn(typeof(FakeMessagingModule), typeof(FakeEntityFrameworkCoreModule))]
public class FakeMessagingEntityFrameworkCoreModule : FakeModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        // IMessageOutbox is resolved through IMessageOutboxStore, so both interfaces get the same
        // implementation type; because the registration is transient, each resolution still
        // creates a new store.
        context.Services.Replace(ServiceDescriptor.Transient<IMessageOutboxStore, MessageOutboxStore>());
        context.Services.Replace(ServiceDescriptor.Transient<IMessageOutbox>(sp => sp.GetRequiredService<IMessageOutboxStore>()));

        context.Services.Replace(ServiceDescriptor.Transient<IMessageInboxStore, MessageInboxStore>());
        context.Services.Replace(ServiceDescriptor.Transient<IMessageInbox>(sp => sp.GetRequiredService<IMessageInboxStore>()));

        context.Services.Replace(ServiceDescriptor.Transient<IMessagePublisher, ReliableMessagePublisher>());

        context.Services.Replace(ServiceDescriptor
            .Transient<Fake.Messaging.Admin.IMessageOutboxAdminStore, MessageOutboxAdminStore>());
        context.Services.Replace(ServiceDescriptor
            .Transient<Fake.Messaging.Admin.IMessageInboxAdminStore, MessageInboxAdminStore>());

        // TryAddSingleton keeps any existing OutboxDispatcher registration, and the factory below
        // makes IMessageOutboxDispatcher return that same singleton instead of a second instance.
        context.Services.TryAddSingleton<OutboxDispatcher>();
        context.Services.Replace(ServiceDescriptor.Singleton<IMessageOutboxDispatcher>(sp =>
            sp.GetRequiredService<OutboxDispatcher>()));

        context.Services.AddHostedService<OutboxDispatcherBackgroundService>();
        context.Services.AddHostedService<MessagingInboxCleanupBackgroundService>();
    }
}
