using ValraVan.UI.Abstractions.Models;

namespace ValraVan.Tests.UI.Abstractions;

public class ActionSchemaFormTests
{
    [Theory]
    [InlineData("[]")]
    [InlineData("""{"properties":{"force":true}}""")]
    public void A_schema_it_cannot_turn_into_fields_gives_no_fields(string schema)
    {
        // No fields sends the action step editor to its raw JSON box.
        Assert.Empty(ActionSchemaForm.Parse(schema));
    }
}
