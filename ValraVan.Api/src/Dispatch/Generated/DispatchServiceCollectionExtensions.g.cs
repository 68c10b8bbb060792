using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Dispatch.Generated;

[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Dispatch.Generators", "1.0.0")]
internal static class DispatchServiceCollectionExtensions
{
    public static global::Microsoft.Extensions.DependencyInjection.IServiceCollection AddDispatch(this global::Microsoft.Extensions.DependencyInjection.IServiceCollection services)
    {
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Application.Heartbeat.SystemEventTriageHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Application.Inbox.Adapters.FetchAggregateCommandHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Application.Pipeline.Workers.EmbeddingCommandHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.GitHub.Handlers.GitHubAddCommentHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.GitHub.Handlers.GitHubAddLabelsHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.GitHub.Handlers.GitHubAssignableSearchHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.GitHub.Handlers.GitHubBranchCreateHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.GitHub.Handlers.GitHubCommentHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.GitHub.Handlers.GitHubCompareHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.GitHub.Handlers.GitHubEscalationCreateHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.GitHub.Handlers.GitHubGetByIdHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.GitHub.Handlers.GitHubGitRefGetHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.GitHub.Handlers.GitHubGitTreeHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.GitHub.Handlers.GitHubIssueCreateHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.GitHub.Handlers.GitHubListHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.GitHub.Handlers.GitHubPrCreateHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.GitHub.Handlers.GitHubPullFilesHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.GitHub.Handlers.GitHubReleaseCreateHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.GitHub.Handlers.GitHubRepoContentsHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.GitHub.Handlers.GitHubSearchHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.GitHub.Handlers.GitHubSetIssueStateHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.GitHub.Handlers.GitHubSetPullRequestStateHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.GitHub.Handlers.GitHubUpsertHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.GoogleDrive.Handlers.GDriveExportHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.GoogleDrive.Handlers.GDriveListHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.GoogleDrive.Handlers.GDriveReadContentHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.GoogleDrive.Handlers.GDriveReadHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.GoogleDrive.Handlers.GDriveSearchHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.Mail.Handlers.MailAddConnectionHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.Mail.Handlers.MailAddSharedMailboxHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.Mail.Handlers.MailConfigureProviderHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.Mail.Handlers.MailConnectionStatsHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.Mail.Handlers.MailConnectionsListHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.Mail.Handlers.MailDraftHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.Mail.Handlers.MailFoldersHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.Mail.Handlers.MailListHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.Mail.Handlers.MailProvidersListHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.Mail.Handlers.MailReadHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.Mail.Handlers.MailRemoveConnectionHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.Mail.Handlers.MailRemoveProviderHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.Mail.Handlers.MailReplyHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.Mail.Handlers.MailSearchHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.Mail.Handlers.MailSendHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.SqlExplorer.Handlers.SqlAddConnectionHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.SqlExplorer.Handlers.SqlBagDeleteHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.SqlExplorer.Handlers.SqlBagEditHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.SqlExplorer.Handlers.SqlBagGetHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.SqlExplorer.Handlers.SqlBagListHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.SqlExplorer.Handlers.SqlBagSaveHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.SqlExplorer.Handlers.SqlCatalogHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.SqlExplorer.Handlers.SqlConnectHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.SqlExplorer.Handlers.SqlConnectionStatsHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.SqlExplorer.Handlers.SqlConnectionsListHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.SqlExplorer.Handlers.SqlDescribeHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.SqlExplorer.Handlers.SqlDisconnectHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.SqlExplorer.Handlers.SqlExplainHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.SqlExplorer.Handlers.SqlQueryHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.SqlExplorer.Handlers.SqlRebindConnectionHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.SqlExplorer.Handlers.SqlRemoveConnectionHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.SqlExplorer.Handlers.SqlSchemaHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.SqlExplorer.Handlers.SqlUpdateConnectionHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.Telegram.Handlers.ChannelBindRequestHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.Telegram.Handlers.ChannelStatusHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddTransient<global::ValraVan.Plugin.Telegram.Handlers.ChannelUnbindHandler>(services);
        global::Microsoft.Extensions.DependencyInjection.Extensions.ServiceCollectionDescriptorExtensions.TryAddSingleton<global::Dispatch.FireChannelPoolOptions>(services, _ => { var __o = new global::Dispatch.FireChannelPoolOptions(); __o.Validate(); return __o; });
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Dispatch.FireChannelPool>(services, static sp => { var opts = sp.GetRequiredService<global::Dispatch.FireChannelPoolOptions>(); return new global::Dispatch.FireChannelPool(opts); });
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Dispatch.IFireDispatcher, global::Dispatch.Generated.FireDispatcher>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Dispatch.DispatchBackgroundService>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Microsoft.Extensions.Hosting.IHostedService>(services, static sp => sp.GetRequiredService<global::Dispatch.DispatchBackgroundService>());
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Dispatch.SubscriptionRegistry>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Dispatch.ISubscriptionRegistry>(services, static sp => sp.GetRequiredService<global::Dispatch.SubscriptionRegistry>());
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Dispatch.DynamicHandlerRegistry>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Dispatch.IDynamicHandlerRegistry>(services, static sp => sp.GetRequiredService<global::Dispatch.DynamicHandlerRegistry>());
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<global::Dispatch.IDynamicDispatcher>(services, static sp => sp.GetRequiredService<global::Dispatch.DynamicHandlerRegistry>());
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddScoped<global::Dispatch.Generated.Mediator>(services);
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddScoped<global::Dispatch.IMediator>(services, static sp => sp.GetRequiredService<global::Dispatch.Generated.Mediator>());
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddScoped<global::Dispatch.ISender>(services, static sp => sp.GetRequiredService<global::Dispatch.Generated.Mediator>());
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddScoped<global::Dispatch.IRequester>(services, static sp => sp.GetRequiredService<global::Dispatch.Generated.Mediator>());
        global::Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddScoped<global::Dispatch.IPublisher>(services, static sp => sp.GetRequiredService<global::Dispatch.Generated.Mediator>());
        return services;
    }
}
