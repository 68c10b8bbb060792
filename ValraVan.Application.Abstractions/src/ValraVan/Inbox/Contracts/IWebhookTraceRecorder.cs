namespace ValraVan.Inbox.Contracts;
