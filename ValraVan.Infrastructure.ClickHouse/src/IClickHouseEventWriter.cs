namespace ValraVan.Infrastructure.ClickHouse;

public partial interface IClickHouseEventWriter
{
}
