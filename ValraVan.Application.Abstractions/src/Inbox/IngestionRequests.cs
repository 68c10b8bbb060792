using ValraVan.Application.Abstractions.Versioning;

namespace ValraVan.Application.Abstractions.Inbox;
