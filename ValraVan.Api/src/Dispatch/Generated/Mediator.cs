/*
 * Routes messages to handlers by the static type of the message. For commands, a frozen table maps
 * each type to an index, and a switch on that index casts the message, resolves the matching
 * handler class from the service provider and returns that handler's task. One request type and
 * one event type have direct paths of their own. Any other type falls back to the dynamic
 * dispatcher, or for publishing to the subscription registry. The only state is the shared
 * read-only table and four references captured by the constructor, so instances add no mutable
 * state between calls.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace Dispatch.Generated
{
    /// <summary>
    /// Implements IMediator over a closed set of known message types. Every route keys on
    /// typeof(TMessage), the compile-time generic argument, and never on message.GetType(). A
    /// caller holding a command through a base-class variable is therefore routed by that base
    /// type. Such a call reaches the fallback path or the exception, not the command's own handler.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Dispatch.Generators", "1.0.0")]
    internal sealed class Mediator : global::Dispatch.IMediator
    {
        /// <summary>
        /// Handler instances are resolved from this provider on every dispatch, never cached here.
        /// Whether a call gets a fresh handler or a shared one depends entirely on how each handler
        /// class was registered.
        /// </summary>
        private readonly IServiceProvider _sp;
        /// <summary>
        /// Used only by Fire, and only for SystemEvent. No other message type reaches it.
        /// </summary>
        private readonly global::Dispatch.FireChannelPool _firePool;
        /// <summary>
        /// Provides the runtime subscriber lists for publishing. For SystemEvent these run after
        /// the fixed triage handler; for every other event type they are the only handlers.
        /// </summary>
        private readonly global::Dispatch.ISubscriptionRegistry _registry;
        /// <summary>
        /// The fallback for send and request types that have no compiled route. It is consulted
        /// only after the static lookup misses, so it can never take over a type that already has a
        /// case here.
        /// </summary>
        private readonly global::Dispatch.IDynamicDispatcher _dynamic;
        /// <summary>
        /// Resolves the three collaborators once, when the mediator is built. If any of them is not
        /// registered, GetRequiredService throws here, so the missing registration shows up at
        /// construction rather than at the first dispatch. The mediator cannot exist with a null
        /// collaborator.
        /// </summary>
        public Mediator(IServiceProvider serviceProvider)
        {
            // The null check runs first, so a null provider raises ArgumentNullException instead
            // of a NullReferenceException on the next line.
            _sp = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
            _firePool = _sp.GetRequiredService<global::Dispatch.FireChannelPool>();
            _registry = _sp.GetRequiredService<global::Dispatch.ISubscriptionRegistry>();
            _dynamic  = _sp.GetRequiredService<global::Dispatch.IDynamicDispatcher>();

        }

        /// <summary>
        /// Builds the command-type-to-index table used by SendAsync. Indices run densely from 0 to
        /// 61, and the initial capacity of 62 equals the entry count, so the dictionary never
        /// grows. The indexer is used rather than Add, so listing the same type twice would
        /// silently keep the later index instead of throwing. Adding a command needs both a new
        /// entry and a case with the same number in SendAsync. If the index points at the wrong
        /// case, that case's cast throws InvalidCastException.
        /// </summary>
        private static Dictionary<Type, int> BuildSendMap()
        {
            var map = new Dictionary<Type, int>(62);
            // Worked path: SendAsync<GenerateEmbeddingCommand> finds index 0 here. Case 0 then
            // casts the message and resolves EmbeddingCommandHandler to handle it.
            map[typeof(global::ValraVan.Application.Pipeline.Workers.GenerateEmbeddingCommand)] = 0;
            // The GitHub command types occupy the contiguous block of indices 1 through 20.
            map[typeof(global::ValraVan.Plugin.GitHub.Commands.GitHubAddCommentCommand)] = 1;
            map[typeof(global::ValraVan.Plugin.GitHub.Commands.GitHubAddLabelsCommand)] = 2;
            map[typeof(global::ValraVan.Plugin.GitHub.Commands.GitHubAssignableSearchCommand)] = 3;
            map[typeof(global::ValraVan.Plugin.GitHub.Commands.GitHubBranchCreateCommand)] = 4;
            map[typeof(global::ValraVan.Plugin.GitHub.Commands.GitHubCommentCommand)] = 5;
            map[typeof(global::ValraVan.Plugin.GitHub.Commands.GitHubCompareCommand)] = 6;
            map[typeof(global::ValraVan.Plugin.GitHub.Commands.GitHubEscalationCreateCommand)] = 7;
            map[typeof(global::ValraVan.Plugin.GitHub.Commands.GitHubGetByIdCommand)] = 8;
            map[typeof(global::ValraVan.Plugin.GitHub.Commands.GitHubGitRefGetCommand)] = 9;
            map[typeof(global::ValraVan.Plugin.GitHub.Commands.GitHubGitTreeCommand)] = 10;
            map[typeof(global::ValraVan.Plugin.GitHub.Commands.GitHubIssueCreateCommand)] = 11;
            map[typeof(global::ValraVan.Plugin.GitHub.Commands.GitHubListCommand)] = 12;
            map[typeof(global::ValraVan.Plugin.GitHub.Commands.GitHubPrCreateCommand)] = 13;
            map[typeof(global::ValraVan.Plugin.GitHub.Commands.GitHubPullFilesCommand)] = 14;
            map[typeof(global::ValraVan.Plugin.GitHub.Commands.GitHubReleaseCreateCommand)] = 15;
            map[typeof(global::ValraVan.Plugin.GitHub.Commands.GitHubRepoContentsCommand)] = 16;
            map[typeof(global::ValraVan.Plugin.GitHub.Commands.GitHubSearchCommand)] = 17;
            map[typeof(global::ValraVan.Plugin.GitHub.Commands.GitHubSetIssueStateCommand)] = 18;
            map[typeof(global::ValraVan.Plugin.GitHub.Commands.GitHubSetPullRequestStateCommand)] = 19;
            map[typeof(global::ValraVan.Plugin.GitHub.Commands.GitHubUpsertCommand)] = 20;
            // The Google Drive command types occupy indices 21 through 25.
            map[typeof(global::ValraVan.Plugin.GoogleDrive.Commands.GDriveExportCommand)] = 21;
            map[typeof(global::ValraVan.Plugin.GoogleDrive.Commands.GDriveListCommand)] = 22;
            map[typeof(global::ValraVan.Plugin.GoogleDrive.Commands.GDriveReadCommand)] = 23;
            map[typeof(global::ValraVan.Plugin.GoogleDrive.Commands.GDriveReadContentCommand)] = 24;
            map[typeof(global::ValraVan.Plugin.GoogleDrive.Commands.GDriveSearchCommand)] = 25;
            // The mail command types occupy indices 26 through 40.
            map[typeof(global::ValraVan.Plugin.Mail.Commands.MailAddConnectionCommand)] = 26;
            map[typeof(global::ValraVan.Plugin.Mail.Commands.MailAddSharedMailboxCommand)] = 27;
            map[typeof(global::ValraVan.Plugin.Mail.Commands.MailConfigureProviderCommand)] = 28;
            map[typeof(global::ValraVan.Plugin.Mail.Commands.MailConnectionStatsCommand)] = 29;
            map[typeof(global::ValraVan.Plugin.Mail.Commands.MailConnectionsListCommand)] = 30;
            map[typeof(global::ValraVan.Plugin.Mail.Commands.MailDraftCommand)] = 31;
            map[typeof(global::ValraVan.Plugin.Mail.Commands.MailFoldersCommand)] = 32;
            map[typeof(global::ValraVan.Plugin.Mail.Commands.MailListCommand)] = 33;
            map[typeof(global::ValraVan.Plugin.Mail.Commands.MailProvidersListCommand)] = 34;
            map[typeof(global::ValraVan.Plugin.Mail.Commands.MailReadCommand)] = 35;
            map[typeof(global::ValraVan.Plugin.Mail.Commands.MailRemoveConnectionCommand)] = 36;
            map[typeof(global::ValraVan.Plugin.Mail.Commands.MailRemoveProviderCommand)] = 37;
            map[typeof(global::ValraVan.Plugin.Mail.Commands.MailReplyCommand)] = 38;
            map[typeof(global::ValraVan.Plugin.Mail.Commands.MailSearchCommand)] = 39;
            map[typeof(global::ValraVan.Plugin.Mail.Commands.MailSendCommand)] = 40;
            // The SQL explorer command types occupy indices 41 through 58.
            map[typeof(global::ValraVan.Plugin.SqlExplorer.Commands.SqlAddConnectionCommand)] = 41;
            map[typeof(global::ValraVan.Plugin.SqlExplorer.Commands.SqlBagDeleteCommand)] = 42;
            map[typeof(global::ValraVan.Plugin.SqlExplorer.Commands.SqlBagEditCommand)] = 43;
            map[typeof(global::ValraVan.Plugin.SqlExplorer.Commands.SqlBagGetCommand)] = 44;
            map[typeof(global::ValraVan.Plugin.SqlExplorer.Commands.SqlBagListCommand)] = 45;
            map[typeof(global::ValraVan.Plugin.SqlExplorer.Commands.SqlBagSaveCommand)] = 46;
            map[typeof(global::ValraVan.Plugin.SqlExplorer.Commands.SqlCatalogCommand)] = 47;
            map[typeof(global::ValraVan.Plugin.SqlExplorer.Commands.SqlConnectCommand)] = 48;
            map[typeof(global::ValraVan.Plugin.SqlExplorer.Commands.SqlConnectionStatsCommand)] = 49;
            map[typeof(global::ValraVan.Plugin.SqlExplorer.Commands.SqlConnectionsListCommand)] = 50;
            map[typeof(global::ValraVan.Plugin.SqlExplorer.Commands.SqlDescribeCommand)] = 51;
            map[typeof(global::ValraVan.Plugin.SqlExplorer.Commands.SqlDisconnectCommand)] = 52;
            map[typeof(global::ValraVan.Plugin.SqlExplorer.Commands.SqlExplainCommand)] = 53;
            map[typeof(global::ValraVan.Plugin.SqlExplorer.Commands.SqlQueryCommand)] = 54;
            map[typeof(global::ValraVan.Plugin.SqlExplorer.Commands.SqlRebindConnectionCommand)] = 55;
            map[typeof(global::ValraVan.Plugin.SqlExplorer.Commands.SqlRemoveConnectionCommand)] = 56;
            map[typeof(global::ValraVan.Plugin.SqlExplorer.Commands.SqlSchemaCommand)] = 57;
            map[typeof(global::ValraVan.Plugin.SqlExplorer.Commands.SqlUpdateConnectionCommand)] = 58;
            // The Telegram channel command types occupy the last three indices, 59 through 61.
            map[typeof(global::ValraVan.Plugin.Telegram.Commands.ChannelBindRequestCommand)] = 59;
            map[typeof(global::ValraVan.Plugin.Telegram.Commands.ChannelStatusCommand)] = 60;
            map[typeof(global::ValraVan.Plugin.Telegram.Commands.ChannelUnbindCommand)] = 61;
            return map;
        }

        
        /// <summary>
        /// Fire-and-return dispatch to exactly one handler. The method is not async, so anything
        /// that fails before HandleAsync returns is thrown directly to the caller instead of being
        /// stored in the returned Task. That includes a missing handler registration, a failed cast
        /// or the final InvalidOperationException. The handler's own task is returned as-is, with
        /// no await and no wrapping.
        /// </summary>
        public Task SendAsync<TMessage>(TMessage message, CancellationToken ct = default) where TMessage : class
        {
            // The lookup runs against the static frozen table, a read-only structure that
            // concurrent callers can share without locking.
            if (!_sendMap.TryGetValue(typeof(TMessage), out var __idx))
            {
                // If the type is not in the table, the dynamic dispatcher gets a chance before
                // failing. Types registered at runtime can therefore still be sent through the
                // same entry point.
                if (_dynamic.HasSendHandler(typeof(TMessage)))
                {
                    return _dynamic.SendDynamicAsync<TMessage>(message, ct);
                }
                // Reached only when neither the table nor the dynamic dispatcher knows the type.
                // The exception is thrown synchronously from SendAsync.
                throw new InvalidOperationException($"No send handler registered for {typeof(TMessage)}. Implement ISendHandler<{typeof(TMessage).Name}> and ensure AddDispatch() is called. Check for [MediatorSkip] or missing [assembly: MediatorScan].");
            }
            // Each case repeats the same three steps for one command type: cast the message,
            // resolve the handler class and call HandleAsync through ISendHandler<T>.
            switch (__idx)
            {
                // The route for GenerateEmbeddingCommand, whose handler sits in the application's
                // pipeline workers rather than in a plugin.
                case 0:
                {
                    // The cast goes through object because C# does not allow a direct cast from an
                    // unconstrained generic TMessage to a concrete class. Since TMessage is a
                    // class, this is only a reference conversion, with no boxing or copy. A null
                    // message passes the cast unchanged and reaches the handler as null.
                    var __msg = (global::ValraVan.Application.Pipeline.Workers.GenerateEmbeddingCommand)(object)message;
                    // The handler is resolved by its concrete class, not by ISendHandler<T>. It
                    // must therefore be registered under its own type. Registering only the
                    // interface makes this call throw.
                    var __h = _sp.GetRequiredService<global::ValraVan.Application.Pipeline.Workers.EmbeddingCommandHandler>();
                    // The explicit interface cast lets the handler implement HandleAsync
                    // explicitly. It also means a resolved class that does not implement
                    // ISendHandler for this command fails here with InvalidCastException.
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Application.Pipeline.Workers.GenerateEmbeddingCommand>)__h).HandleAsync(__msg, ct);
                }
                // This case starts the GitHub block. Each case in the block pairs a command in the
                // GitHub Commands namespace with the handler of the matching name in the GitHub
                // Handlers namespace.
                case 1:
                {
                    var __msg = (global::ValraVan.Plugin.GitHub.Commands.GitHubAddCommentCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.GitHub.Handlers.GitHubAddCommentHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.GitHub.Commands.GitHubAddCommentCommand>)__h).HandleAsync(__msg, ct);
                }
                case 2:
                {
                    var __msg = (global::ValraVan.Plugin.GitHub.Commands.GitHubAddLabelsCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.GitHub.Handlers.GitHubAddLabelsHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.GitHub.Commands.GitHubAddLabelsCommand>)__h).HandleAsync(__msg, ct);
                }
                case 3:
                {
                    var __msg = (global::ValraVan.Plugin.GitHub.Commands.GitHubAssignableSearchCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.GitHub.Handlers.GitHubAssignableSearchHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.GitHub.Commands.GitHubAssignableSearchCommand>)__h).HandleAsync(__msg, ct);
                }
                case 4:
                {
                    var __msg = (global::ValraVan.Plugin.GitHub.Commands.GitHubBranchCreateCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.GitHub.Handlers.GitHubBranchCreateHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.GitHub.Commands.GitHubBranchCreateCommand>)__h).HandleAsync(__msg, ct);
                }
                case 5:
                {
                    var __msg = (global::ValraVan.Plugin.GitHub.Commands.GitHubCommentCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.GitHub.Handlers.GitHubCommentHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.GitHub.Commands.GitHubCommentCommand>)__h).HandleAsync(__msg, ct);
                }
                case 6:
                {
                    var __msg = (global::ValraVan.Plugin.GitHub.Commands.GitHubCompareCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.GitHub.Handlers.GitHubCompareHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.GitHub.Commands.GitHubCompareCommand>)__h).HandleAsync(__msg, ct);
                }
                case 7:
                {
                    var __msg = (global::ValraVan.Plugin.GitHub.Commands.GitHubEscalationCreateCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.GitHub.Handlers.GitHubEscalationCreateHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.GitHub.Commands.GitHubEscalationCreateCommand>)__h).HandleAsync(__msg, ct);
                }
                case 8:
                {
                    var __msg = (global::ValraVan.Plugin.GitHub.Commands.GitHubGetByIdCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.GitHub.Handlers.GitHubGetByIdHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.GitHub.Commands.GitHubGetByIdCommand>)__h).HandleAsync(__msg, ct);
                }
                case 9:
                {
                    var __msg = (global::ValraVan.Plugin.GitHub.Commands.GitHubGitRefGetCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.GitHub.Handlers.GitHubGitRefGetHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.GitHub.Commands.GitHubGitRefGetCommand>)__h).HandleAsync(__msg, ct);
                }
                case 10:
                {
                    var __msg = (global::ValraVan.Plugin.GitHub.Commands.GitHubGitTreeCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.GitHub.Handlers.GitHubGitTreeHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.GitHub.Commands.GitHubGitTreeCommand>)__h).HandleAsync(__msg, ct);
                }
                case 11:
                {
                    var __msg = (global::ValraVan.Plugin.GitHub.Commands.GitHubIssueCreateCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.GitHub.Handlers.GitHubIssueCreateHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.GitHub.Commands.GitHubIssueCreateCommand>)__h).HandleAsync(__msg, ct);
                }
                case 12:
                {
                    var __msg = (global::ValraVan.Plugin.GitHub.Commands.GitHubListCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.GitHub.Handlers.GitHubListHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.GitHub.Commands.GitHubListCommand>)__h).HandleAsync(__msg, ct);
                }
                case 13:
                {
                    // A command and its handler are tied together only by this case. Renaming or
                    // moving either type means updating both the map entry and the case.
                    var __msg = (global::ValraVan.Plugin.GitHub.Commands.GitHubPrCreateCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.GitHub.Handlers.GitHubPrCreateHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.GitHub.Commands.GitHubPrCreateCommand>)__h).HandleAsync(__msg, ct);
                }
                case 14:
                {
                    var __msg = (global::ValraVan.Plugin.GitHub.Commands.GitHubPullFilesCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.GitHub.Handlers.GitHubPullFilesHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.GitHub.Commands.GitHubPullFilesCommand>)__h).HandleAsync(__msg, ct);
                }
                case 15:
                {
                    var __msg = (global::ValraVan.Plugin.GitHub.Commands.GitHubReleaseCreateCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.GitHub.Handlers.GitHubReleaseCreateHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.GitHub.Commands.GitHubReleaseCreateCommand>)__h).HandleAsync(__msg, ct);
                }
                case 16:
                {
                    var __msg = (global::ValraVan.Plugin.GitHub.Commands.GitHubRepoContentsCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.GitHub.Handlers.GitHubRepoContentsHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.GitHub.Commands.GitHubRepoContentsCommand>)__h).HandleAsync(__msg, ct);
                }
                case 17:
                {
                    var __msg = (global::ValraVan.Plugin.GitHub.Commands.GitHubSearchCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.GitHub.Handlers.GitHubSearchHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.GitHub.Commands.GitHubSearchCommand>)__h).HandleAsync(__msg, ct);
                }
                case 18:
                {
                    var __msg = (global::ValraVan.Plugin.GitHub.Commands.GitHubSetIssueStateCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.GitHub.Handlers.GitHubSetIssueStateHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.GitHub.Commands.GitHubSetIssueStateCommand>)__h).HandleAsync(__msg, ct);
                }
                case 19:
                {
                    var __msg = (global::ValraVan.Plugin.GitHub.Commands.GitHubSetPullRequestStateCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.GitHub.Handlers.GitHubSetPullRequestStateHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.GitHub.Commands.GitHubSetPullRequestStateCommand>)__h).HandleAsync(__msg, ct);
                }
                case 20:
                {
                    var __msg = (global::ValraVan.Plugin.GitHub.Commands.GitHubUpsertCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.GitHub.Handlers.GitHubUpsertHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.GitHub.Commands.GitHubUpsertCommand>)__h).HandleAsync(__msg, ct);
                }
                // This case starts the Google Drive block, which covers indices 21 to 25.
                case 21:
                {
                    var __msg = (global::ValraVan.Plugin.GoogleDrive.Commands.GDriveExportCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.GoogleDrive.Handlers.GDriveExportHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.GoogleDrive.Commands.GDriveExportCommand>)__h).HandleAsync(__msg, ct);
                }
                case 22:
                {
                    var __msg = (global::ValraVan.Plugin.GoogleDrive.Commands.GDriveListCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.GoogleDrive.Handlers.GDriveListHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.GoogleDrive.Commands.GDriveListCommand>)__h).HandleAsync(__msg, ct);
                }
                case 23:
                {
                    var __msg = (global::ValraVan.Plugin.GoogleDrive.Commands.GDriveReadCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.GoogleDrive.Handlers.GDriveReadHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.GoogleDrive.Commands.GDriveReadCommand>)__h).HandleAsync(__msg, ct);
                }
                case 24:
                {
                    var __msg = (global::ValraVan.Plugin.GoogleDrive.Commands.GDriveReadContentCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.GoogleDrive.Handlers.GDriveReadContentHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.GoogleDrive.Commands.GDriveReadContentCommand>)__h).HandleAsync(__msg, ct);
                }
                case 25:
                {
                    var __msg = (global::ValraVan.Plugin.GoogleDrive.Commands.GDriveSearchCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.GoogleDrive.Handlers.GDriveSearchHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.GoogleDrive.Commands.GDriveSearchCommand>)__h).HandleAsync(__msg, ct);
                }
                // This case starts the mail block, which covers indices 26 to 40.
                case 26:
                {
                    var __msg = (global::ValraVan.Plugin.Mail.Commands.MailAddConnectionCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.Mail.Handlers.MailAddConnectionHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.Mail.Commands.MailAddConnectionCommand>)__h).HandleAsync(__msg, ct);
                }
                case 27:
                {
                    var __msg = (global::ValraVan.Plugin.Mail.Commands.MailAddSharedMailboxCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.Mail.Handlers.MailAddSharedMailboxHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.Mail.Commands.MailAddSharedMailboxCommand>)__h).HandleAsync(__msg, ct);
                }
                case 28:
                {
                    var __msg = (global::ValraVan.Plugin.Mail.Commands.MailConfigureProviderCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.Mail.Handlers.MailConfigureProviderHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.Mail.Commands.MailConfigureProviderCommand>)__h).HandleAsync(__msg, ct);
                }
                case 29:
                {
                    var __msg = (global::ValraVan.Plugin.Mail.Commands.MailConnectionStatsCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.Mail.Handlers.MailConnectionStatsHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.Mail.Commands.MailConnectionStatsCommand>)__h).HandleAsync(__msg, ct);
                }
                case 30:
                {
                    var __msg = (global::ValraVan.Plugin.Mail.Commands.MailConnectionsListCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.Mail.Handlers.MailConnectionsListHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.Mail.Commands.MailConnectionsListCommand>)__h).HandleAsync(__msg, ct);
                }
                case 31:
                {
                    var __msg = (global::ValraVan.Plugin.Mail.Commands.MailDraftCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.Mail.Handlers.MailDraftHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.Mail.Commands.MailDraftCommand>)__h).HandleAsync(__msg, ct);
                }
                case 32:
                {
                    var __msg = (global::ValraVan.Plugin.Mail.Commands.MailFoldersCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.Mail.Handlers.MailFoldersHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.Mail.Commands.MailFoldersCommand>)__h).HandleAsync(__msg, ct);
                }
                case 33:
                {
                    var __msg = (global::ValraVan.Plugin.Mail.Commands.MailListCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.Mail.Handlers.MailListHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.Mail.Commands.MailListCommand>)__h).HandleAsync(__msg, ct);
                }
                case 34:
                {
                    var __msg = (global::ValraVan.Plugin.Mail.Commands.MailProvidersListCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.Mail.Handlers.MailProvidersListHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.Mail.Commands.MailProvidersListCommand>)__h).HandleAsync(__msg, ct);
                }
                case 35:
                {
                    var __msg = (global::ValraVan.Plugin.Mail.Commands.MailReadCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.Mail.Handlers.MailReadHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.Mail.Commands.MailReadCommand>)__h).HandleAsync(__msg, ct);
                }
                case 36:
                {
                    var __msg = (global::ValraVan.Plugin.Mail.Commands.MailRemoveConnectionCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.Mail.Handlers.MailRemoveConnectionHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.Mail.Commands.MailRemoveConnectionCommand>)__h).HandleAsync(__msg, ct);
                }
                case 37:
                {
                    var __msg = (global::ValraVan.Plugin.Mail.Commands.MailRemoveProviderCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.Mail.Handlers.MailRemoveProviderHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.Mail.Commands.MailRemoveProviderCommand>)__h).HandleAsync(__msg, ct);
                }
                case 38:
                {
                    var __msg = (global::ValraVan.Plugin.Mail.Commands.MailReplyCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.Mail.Handlers.MailReplyHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.Mail.Commands.MailReplyCommand>)__h).HandleAsync(__msg, ct);
                }
                case 39:
                {
                    var __msg = (global::ValraVan.Plugin.Mail.Commands.MailSearchCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.Mail.Handlers.MailSearchHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.Mail.Commands.MailSearchCommand>)__h).HandleAsync(__msg, ct);
                }
                case 40:
                {
                    var __msg = (global::ValraVan.Plugin.Mail.Commands.MailSendCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.Mail.Handlers.MailSendHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.Mail.Commands.MailSendCommand>)__h).HandleAsync(__msg, ct);
                }
                // This case starts the SQL explorer block, which covers indices 41 to 58.
                case 41:
                {
                    var __msg = (global::ValraVan.Plugin.SqlExplorer.Commands.SqlAddConnectionCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.SqlExplorer.Handlers.SqlAddConnectionHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.SqlExplorer.Commands.SqlAddConnectionCommand>)__h).HandleAsync(__msg, ct);
                }
                case 42:
                {
                    var __msg = (global::ValraVan.Plugin.SqlExplorer.Commands.SqlBagDeleteCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.SqlExplorer.Handlers.SqlBagDeleteHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.SqlExplorer.Commands.SqlBagDeleteCommand>)__h).HandleAsync(__msg, ct);
                }
                case 43:
                {
                    var __msg = (global::ValraVan.Plugin.SqlExplorer.Commands.SqlBagEditCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.SqlExplorer.Handlers.SqlBagEditHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.SqlExplorer.Commands.SqlBagEditCommand>)__h).HandleAsync(__msg, ct);
                }
                case 44:
                {
                    var __msg = (global::ValraVan.Plugin.SqlExplorer.Commands.SqlBagGetCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.SqlExplorer.Handlers.SqlBagGetHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.SqlExplorer.Commands.SqlBagGetCommand>)__h).HandleAsync(__msg, ct);
                }
                case 45:
                {
                    var __msg = (global::ValraVan.Plugin.SqlExplorer.Commands.SqlBagListCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.SqlExplorer.Handlers.SqlBagListHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.SqlExplorer.Commands.SqlBagListCommand>)__h).HandleAsync(__msg, ct);
                }
                case 46:
                {
                    var __msg = (global::ValraVan.Plugin.SqlExplorer.Commands.SqlBagSaveCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.SqlExplorer.Handlers.SqlBagSaveHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.SqlExplorer.Commands.SqlBagSaveCommand>)__h).HandleAsync(__msg, ct);
                }
                case 47:
                {
                    var __msg = (global::ValraVan.Plugin.SqlExplorer.Commands.SqlCatalogCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.SqlExplorer.Handlers.SqlCatalogHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.SqlExplorer.Commands.SqlCatalogCommand>)__h).HandleAsync(__msg, ct);
                }
                case 48:
                {
                    var __msg = (global::ValraVan.Plugin.SqlExplorer.Commands.SqlConnectCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.SqlExplorer.Handlers.SqlConnectHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.SqlExplorer.Commands.SqlConnectCommand>)__h).HandleAsync(__msg, ct);
                }
                case 49:
                {
                    var __msg = (global::ValraVan.Plugin.SqlExplorer.Commands.SqlConnectionStatsCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.SqlExplorer.Handlers.SqlConnectionStatsHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.SqlExplorer.Commands.SqlConnectionStatsCommand>)__h).HandleAsync(__msg, ct);
                }
                case 50:
                {
                    var __msg = (global::ValraVan.Plugin.SqlExplorer.Commands.SqlConnectionsListCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.SqlExplorer.Handlers.SqlConnectionsListHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.SqlExplorer.Commands.SqlConnectionsListCommand>)__h).HandleAsync(__msg, ct);
                }
                case 51:
                {
                    var __msg = (global::ValraVan.Plugin.SqlExplorer.Commands.SqlDescribeCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.SqlExplorer.Handlers.SqlDescribeHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.SqlExplorer.Commands.SqlDescribeCommand>)__h).HandleAsync(__msg, ct);
                }
                case 52:
                {
                    var __msg = (global::ValraVan.Plugin.SqlExplorer.Commands.SqlDisconnectCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.SqlExplorer.Handlers.SqlDisconnectHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.SqlExplorer.Commands.SqlDisconnectCommand>)__h).HandleAsync(__msg, ct);
                }
                case 53:
                {
                    var __msg = (global::ValraVan.Plugin.SqlExplorer.Commands.SqlExplainCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.SqlExplorer.Handlers.SqlExplainHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.SqlExplorer.Commands.SqlExplainCommand>)__h).HandleAsync(__msg, ct);
                }
                case 54:
                {
                    var __msg = (global::ValraVan.Plugin.SqlExplorer.Commands.SqlQueryCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.SqlExplorer.Handlers.SqlQueryHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.SqlExplorer.Commands.SqlQueryCommand>)__h).HandleAsync(__msg, ct);
                }
                case 55:
                {
                    var __msg = (global::ValraVan.Plugin.SqlExplorer.Commands.SqlRebindConnectionCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.SqlExplorer.Handlers.SqlRebindConnectionHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.SqlExplorer.Commands.SqlRebindConnectionCommand>)__h).HandleAsync(__msg, ct);
                }
                case 56:
                {
                    var __msg = (global::ValraVan.Plugin.SqlExplorer.Commands.SqlRemoveConnectionCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.SqlExplorer.Handlers.SqlRemoveConnectionHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.SqlExplorer.Commands.SqlRemoveConnectionCommand>)__h).HandleAsync(__msg, ct);
                }
                case 57:
                {
                    var __msg = (global::ValraVan.Plugin.SqlExplorer.Commands.SqlSchemaCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.SqlExplorer.Handlers.SqlSchemaHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.SqlExplorer.Commands.SqlSchemaCommand>)__h).HandleAsync(__msg, ct);
                }
                case 58:
                {
                    var __msg = (global::ValraVan.Plugin.SqlExplorer.Commands.SqlUpdateConnectionCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.SqlExplorer.Handlers.SqlUpdateConnectionHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.SqlExplorer.Commands.SqlUpdateConnectionCommand>)__h).HandleAsync(__msg, ct);
                }
                // This case starts the Telegram block. Its command and handler names begin with
                // Channel rather than with the plugin name.
                case 59:
                {
                    var __msg = (global::ValraVan.Plugin.Telegram.Commands.ChannelBindRequestCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.Telegram.Handlers.ChannelBindRequestHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.Telegram.Commands.ChannelBindRequestCommand>)__h).HandleAsync(__msg, ct);
                }
                case 60:
                {
                    var __msg = (global::ValraVan.Plugin.Telegram.Commands.ChannelStatusCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.Telegram.Handlers.ChannelStatusHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.Telegram.Commands.ChannelStatusCommand>)__h).HandleAsync(__msg, ct);
                }
                // Index 61 is the highest value the map assigns, so this is the last numbered
                // case.
                case 61:
                {
                    var __msg = (global::ValraVan.Plugin.Telegram.Commands.ChannelUnbindCommand)(object)message;
                    var __h = _sp.GetRequiredService<global::ValraVan.Plugin.Telegram.Handlers.ChannelUnbindHandler>();
                    return ((global::Dispatch.ISendHandler<global::ValraVan.Plugin.Telegram.Commands.ChannelUnbindCommand>)__h).HandleAsync(__msg, ct);
                }
                // Taken for any index that has no numbered case. It repeats the lookup-miss path:
                // first the dynamic dispatcher, then the same synchronous exception.
                default:
                    if (_dynamic.HasSendHandler(typeof(TMessage)))
                    {
                        return _dynamic.SendDynamicAsync<TMessage>(message, ct);
                    }
                    throw new InvalidOperationException($"No send handler registered for {typeof(TMessage)}. Implement ISendHandler<{typeof(TMessage).Name}> and ensure AddDispatch() is called. Check for [MediatorSkip] or missing [assembly: MediatorScan].");
            }
        }

        /// <summary>
        /// Request-response dispatch. FetchAggregateCommand is the only request type with a
        /// compiled route. Every other type goes to the dynamic dispatcher or fails. As with
        /// SendAsync, resolution and casting errors are thrown synchronously, and the handler's
        /// task is returned without awaiting it.
        /// </summary>
        public Task<TResponse> RequestAsync<TMessage, TResponse>(TMessage message, CancellationToken ct = default) where TMessage : class
        {
            // This is an exact type match, not an assignability test. A subclass of
            // FetchAggregateCommand, or a call made with a base type as TMessage, skips this
            // branch.
            if (typeof(TMessage) == typeof(global::ValraVan.Plugin.Abstractions.Inbox.FetchAggregateCommand))
            {
                var __msg = (global::ValraVan.Plugin.Abstractions.Inbox.FetchAggregateCommand)(object)message;
                // The concrete handler is called directly, not through an interface, so no
                // interface cast is needed here. The class must still be registered under its own
                // type.
                var __h = _sp.GetRequiredService<global::ValraVan.Application.Inbox.Adapters.FetchAggregateCommandHandler>();
                var __t = __h.HandleAsync(__msg, ct);
                // Unsafe.As reinterprets the Task<RemoteSnapshot> reference as Task<TResponse>
                // with no runtime type check. The returned task is what its type says only when
                // the caller's TResponse is RemoteSnapshot.
                return Unsafe.As<Task<global::ValraVan.Domain.Inbox.RemoteSnapshot>, Task<TResponse>>(ref __t);
            }
            // Request types without a compiled route are handed to the dynamic dispatcher only if
            // it reports a handler for them.
            if (_dynamic.HasRequestHandler(typeof(TMessage)))
            {
                return _dynamic.RequestDynamicAsync<TMessage, TResponse>(message, ct);
            }
            // Thrown synchronously when neither route exists. The message names IRequestHandler
            // with the request's short type name.
            throw new InvalidOperationException($"No request handler registered for {typeof(TMessage)}. Implement IRequestHandler<{typeof(TMessage).Name}, TResponse> and ensure AddDispatch() is called. Check for [MediatorSkip] or missing [assembly: MediatorScan].");
        }

        /// <summary>
        /// Publishing never throws for an unknown event type. SystemEvent gets its fixed handler
        /// plus registry subscribers. Any other type goes only to the registry, and with zero
        /// subscribers the returned task simply completes.
        /// </summary>
        public Task PublishAsync<TMessage>(TMessage message, CancellationToken ct = default) where TMessage : class
        {
            // Again an exact type comparison on the generic argument, so derived event types take
            // the registry-only path.
            if (typeof(TMessage) == typeof(global::ValraVan.Application.Heartbeat.Models.SystemEvent))
            {
                var __msg = (global::ValraVan.Application.Heartbeat.Models.SystemEvent)(object)message;
                // The cast-through-object conversion changes no reference, so the same instance
                // reaches the event-specific publisher.
                return PublishValraVan_Application_Heartbeat_Models_SystemEventAsync(__msg, ct);
            }
            // Every event type other than SystemEvent ends up here.
            return PublishDynamicAsync(message, ct);
        }

        /// <summary>
        /// Awaits each subscriber in list order, one at a time, so subscribers never run
        /// concurrently for the same message. The first subscriber that throws or cancels ends the
        /// loop, and later subscribers are not called. ConfigureAwait(false) lets each continuation
        /// resume on any thread instead of the caller's context.
        /// </summary>
        private async Task PublishDynamicAsync<TMsg>(TMsg message, CancellationToken ct) where TMsg : class
        {
            // The subscriber list is read once, at publish time. Subscriptions added during the
            // loop apply only if the registry returns a live list; the loop bound is re-read as
            // Count on every pass.
            var dynamicSubs = _registry.GetSubscribers<TMsg>();
            for (var i = 0; i < dynamicSubs.Count; i++)
                await dynamicSubs[i].HandleAsync(message, ct).ConfigureAwait(false);
        }
        /// <summary>
        /// Runs the SystemEventTriageHandler first and the registry subscribers after it. Because
        /// the steps are awaited in sequence, a failure in the triage handler stops publishing
        /// before any registry subscriber sees the event.
        /// </summary>
        private async Task PublishValraVan_Application_Heartbeat_Models_SystemEventAsync(global::ValraVan.Application.Heartbeat.Models.SystemEvent msg, CancellationToken ct)
        {
            // The triage handler is resolved by concrete class on every publish. A missing
            // registration throws inside the returned task, since this method is async.
            var __h0 = _sp.GetRequiredService<global::ValraVan.Application.Heartbeat.SystemEventTriageHandler>();
            // The interface cast requires the triage class to implement
            // IEventHandler<SystemEvent>. ConfigureAwait(false) keeps the continuation off the
            // caller's context.
            await ((global::Dispatch.IEventHandler<global::ValraVan.Application.Heartbeat.Models.SystemEvent>)__h0).HandleAsync(msg, ct).ConfigureAwait(false);
            // The registry subscribers are fetched only after the triage handler has completed.
            // They run one at a time, and the first failure stops the rest, as in
            // PublishDynamicAsync.
            var dynamicSubs = _registry.GetSubscribers<global::ValraVan.Application.Heartbeat.Models.SystemEvent>();
            for (var i = 0; i < dynamicSubs.Count; i++)
                await dynamicSubs[i].HandleAsync(msg, ct).ConfigureAwait(false);
        }


        /// <summary>
        /// Hands a message off without waiting for any handler. Only SystemEvent is accepted. Any
        /// other type returns a default ValueTask, which is already complete, and the message goes
        /// nowhere with no error raised. The caller has no way to pass a cancellation token.
        /// </summary>
        public ValueTask Fire<TMessage>(TMessage message) where TMessage : class
        {
            // The message is queued as an object, and the token is always default, so the enqueue
            // itself cannot be cancelled from here. When the returned ValueTask completes depends
            // on the pool's own queue behaviour.
            if (typeof(TMessage) == typeof(global::ValraVan.Application.Heartbeat.Models.SystemEvent))
                return _firePool.EnqueueAsync((object)message, default);
            // A default ValueTask is already completed successfully, so awaiting it returns at
            // once.
            return default;
        }

        /// <summary>
        /// No scatter routes exist, so this throws for every message type. Because the method is
        /// not an iterator and returns no reader before the throw, the exception reaches the caller
        /// at the call itself, not when the channel is read.
        /// </summary>
        public ChannelReader<TResponse> Scatter<TMessage, TResponse>(TMessage message, CancellationToken ct = default) where TMessage : class
        {
            throw new InvalidOperationException($"No scatter handler registered for {typeof(TMessage)}. Implement IScatterHandler<{typeof(TMessage).Name}, TResponse>.");
        }
        /// <summary>
        /// Built once per type, when the class's static fields are initialised, and shared by all
        /// Mediator instances. BuildSendMap fills an ordinary Dictionary, which is then frozen. A
        /// FrozenDictionary is immutable after creation, so concurrent SendAsync calls can read it
        /// with no locking.
        /// </summary>
        private static readonly FrozenDictionary<Type, int> _sendMap = BuildSendMap().ToFrozenDictionary();
    }
}
