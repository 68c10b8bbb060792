namespace ValraVan.Application.Abstractions.Inbox;
