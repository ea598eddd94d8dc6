/*
 * Registers the messaging options and the default JSON body serializer and route resolver as
 * singletons; TryAddSingleton leaves any implementation registered earlier in place, so an
 * application can supply its own serializer or resolver by registering it first.
 */
using Fake.Modularity;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Fake.Messaging;

public class FakeMessagingModule : FakeModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddOptions<MessagingOptions>();
        context.Services.TryAddSingleton<IMessageBodySerializer, JsonMessageBodySerializer>();
        context.Services.TryAddSingleton<IMessageRouteResolver, MessageRouteResolver>();
    }
}
