/*
 * Tests the two editor models that turn user edits into change lists. StructuredEditorModel is
 * seeded from a descriptor and diffed against those seeded values. CollectionEditorModel diffs row
 * cells and adds staged row operations and new rows. Each test seeds, edits, then reads Diff() to
 * see what would be sent.
 */
using System.Text.Json;
using ValraVan.UI.Abstractions.Models;

namespace ValraVan.Tests.UI.Abstractions;

public class EditorModelTests
{
    /// <summary>
    /// Clone gives an element that no longer depends on its JsonDocument, so the value can live
    /// inside the descriptor.
    /// </summary>
    private static JsonElement J(string json) => JsonDocument.Parse(json).RootElement.Clone();

    /// <summary>
    /// Four fields cover the cases: name has no provenance, so it cannot be reset; tags is a
    /// two-value list; colour is resettable and holds a value; size is resettable but empty.
    /// </summary>
    private static EditorDescriptor Descriptor() => new()
    {
        EntityId = "e1",
        BaseVersion = "v7",
        ScopeId = "s1",
        Tree = [],
        Groups = [],
        VariantDim = new EditorVariantDim { Current = "blue", Values = [new() { Key = "blue", Label = "Blue" }] },
        Fields =
        [
            new EditorField { Code = "name", Label = "Name", EditorKind = "text", Editable = true, Value = J("\"old\"") },
            new EditorField
            {
                Code = "tags", Label = "Tags", EditorKind = "list", Editable = true, Multi = true,
                Values = [new() { ValueRefId = "1", ValueOptionId = "a", Ordinal = 0 }, new() { ValueRefId = "2", ValueOptionId = "b", Ordinal = 1 }],
            },
            new EditorField
            {
                Code = "colour", Label = "Colour", EditorKind = "text", Editable = true, Value = J("\"red\""),
                Provenance = new EditorProvenance { Origin = "derived", Resettable = true },
            },
            new EditorField
            {
                Code = "size", Label = "Size", EditorKind = "text", Editable = true,
                Provenance = new EditorProvenance { Resettable = true },
            },
        ],
    };

    [Fact]
    public void Structured_editor_pushes_only_changed_fields_under_the_active_variant()
    {
        var model = StructuredEditorModel.Seed(Descriptor());
        Assert.Empty(model.Diff());

        model.Set("name", J("\"new\""));
        model.SetMulti("tags", [J("\"b\""), J("\"a\"")]); // same set, other order: no change

        var change = Assert.Single(model.Diff());
        Assert.Equal(("name", "set", "blue", "s1"), (change.Code, change.Op, change.VariantKey, change.ScopeId));
        Assert.Equal("new", change.Value!.Value.GetString());

        // Restoring the seeded value removes the change, so Diff compares with the seed rather
        // than recording the edits made.
        model.Set("name", J("\"old\""));
        Assert.Empty(model.Diff());
    }

    [Fact]
    public void Structured_editor_reset_clears_only_a_field_that_had_a_value()
    {
        var model = StructuredEditorModel.Seed(Descriptor());
        model.Reset("colour");
        model.Reset("size");
        model.Reset("name"); // not resettable: ignored

        var change = Assert.Single(model.Diff());
        // Only colour counts, because size had no value to clear.
        Assert.Equal(("colour", "clear"), (change.Code, change.Op));
    }

    [Fact]
    public void Collection_editor_diff_holds_changed_cells_staged_ops_and_filled_new_rows()
    {
        var model = new CollectionEditorModel();
        model.Seed(new CollectionDescriptor
        {
            EntityId = "e1", Collection = "prices", Label = "Prices", Columns = [], EndField = "validTo",
            Rows =
            [
                new CollectionRow { RowId = "r1", BaseVersion = "1", Cells = new Dictionary<string, JsonElement?> { ["amount"] = J("10"), ["unit"] = J("\"kg\"") } },
                new CollectionRow { RowId = "r2", BaseVersion = "4", Cells = new Dictionary<string, JsonElement?> { ["validTo"] = null } },
                new CollectionRow { RowId = "r3", BaseVersion = "2", Cells = new Dictionary<string, JsonElement?> { ["amount"] = J("5") }, Editable = false },
            ],
        });

        model.SetCell("r1", "amount", J("12"));
        model.SetCell("r3", "amount", J("99")); // locked row
        // r2 gets its end-field cell and an end op. The expected diff has no separate update for
        // r2, so the edit travels with the end change.
        model.SetCell("r2", "validTo", J("\"2030-01-01\""));
        model.StageRowOp("r2", "end");
        model.StageAdd(); // left empty: not sent
        var added = model.StageAdd();
        model.SetCell(added, "amount", J("7"));

        var changes = model.Diff();
        // Expected order is new rows first, then cell updates, then staged ops. The first added
        // row is absent because none of its cells was filled.
        Assert.Equal(["add", "update", "end"], changes.Select(c => c.Op));
        Assert.Equal("7", changes[0].Cells["amount"]!.Value.GetRawText());
        // The update carries the row's seeded BaseVersion and only the changed cell, not unit.
        Assert.Equal(("r1", "1", "amount"), (changes[1].RowId, changes[1].BaseVersion, Assert.Single(changes[1].Cells).Key));
        Assert.Equal("validTo", Assert.Single(changes[2].Cells).Key);
        Assert.True(model.IsDirty);
    }
}
