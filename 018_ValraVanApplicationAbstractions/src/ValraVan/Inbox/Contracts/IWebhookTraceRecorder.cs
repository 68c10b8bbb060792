using ValraVan.Persistence;

namespace ValraVan.Inbox.Contracts;
