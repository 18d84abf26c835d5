/*
 * Registers the application layer's shared services, validators and use cases in a
 * Microsoft.Extensions.DependencyInjection container, then returns the same collection so calls
 * can be chained. The clock, event bus, message ID generator, composer, retry policy and both
 * validators are singletons, so one instance per container is shared by every consumer. The use
 * cases are transient, so each resolution gets a new instance.
 */
using Welvarex.Application.Services;
using Welvarex.Application.UseCases.Accounts;
using Welvarex.Application.UseCases.Folders;
using Welvarex.Application.UseCases.Messages;
using Welvarex.Application.UseCases.Search;
using Welvarex.Application.UseCases.Synchronization;
using Welvarex.Application.Validators;
using Welvarex.Core.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace Welvarex.Application;

/// <summary>Application service registration.</summary>
public static class DependencyInjection
{
    public static IServiceCollection AddWelvarexApplication(this IServiceCollection services)
    {
        services.AddSingleton<IClock, SystemClock>();
        services.AddSingleton<IEventBus, EventBus>();
        services.AddSingleton<MessageIdGenerator>();
        services.AddSingleton<MessageComposer>();
        // The factory ignores the service provider, so RetryPolicy receives nothing from the
        // container; its single instance is built on first resolution.
        services.AddSingleton(_ => new RetryPolicy(6));

        services.AddSingleton<AccountValidator>();
        services.AddSingleton<OutgoingMessageValidator>();

        services.AddTransient<ListAccountsUseCase>();
        services.AddTransient<DiscoverSettingsUseCase>();
        services.AddTransient<TestAccountConnectionUseCase>();
        services.AddTransient<AddAccountUseCase>();
        services.AddTransient<RemoveAccountUseCase>();
        // Unlike the use cases around it, this handler is a singleton, so any constructor
        // dependencies are resolved once and kept for the container's lifetime.
        services.AddSingleton<AccountSessionEndedHandler>();
        services.AddTransient<UpdateAccountUseCase>();

        services.AddTransient<GetFoldersUseCase>();
        services.AddTransient<SetFolderNotificationsUseCase>();
        services.AddTransient<GetMessagesUseCase>();
        services.AddTransient<GetMessageDetailsUseCase>();
        services.AddTransient<MessageActionsUseCase>();
        services.AddTransient<ComposeMessageUseCase>();
        services.AddTransient<SendMessageUseCase>();
        services.AddTransient<DraftUseCases>();
        services.AddTransient<OutboxUseCases>();
        services.AddTransient<SearchMessagesUseCase>();
        services.AddTransient<SynchronizeUseCase>();

        return services;
    }
}
