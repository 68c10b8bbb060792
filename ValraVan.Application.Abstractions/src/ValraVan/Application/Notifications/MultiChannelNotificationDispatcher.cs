using ValraVan.Application.Abstractions.Inbox.Escalation;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ValraVan.Application.Abstractions.Localization;
using ValraVan.Plugin.Abstractions;

namespace ValraVan.Application.Notifications;
