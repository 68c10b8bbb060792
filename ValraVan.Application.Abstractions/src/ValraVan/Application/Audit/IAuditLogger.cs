namespace ValraVan.Application.Audit;
