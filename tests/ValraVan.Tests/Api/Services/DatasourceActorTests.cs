/*
 * Runs the actor use cases against an in-memory actor store, with no host. One test takes a CSV
 * actor through create, rename, file replacement and delete. A theory checks how text uploads are
 * split into columns and rows for each format. Every step works on the same store, so each later
 * step sees what the earlier steps saved, and the asserts read records straight back from it.
 */
using System.Text;
using ValraVan.Application.Abstractions.UseCases;
using ValraVan.Application.Abstractions.UseCases.UploadCsvDatasource;
using ValraVan.Application.Abstractions.UseCases.UploadTxtDatasource;
using ValraVan.Application.UseCases;
using ValraVan.Application.UseCases.CreateActor;
using ValraVan.Application.UseCases.DeleteActor;
using ValraVan.Application.UseCases.RenameActor;
using ValraVan.Application.UseCases.UpdateActor;

namespace ValraVan.Tests.Api.Services;

/// <summary>The data endpoints' datasource actors: upload, rename, replace the file, delete with dependents.</summary>
public sealed class DatasourceActorTests
{
    /// <summary>
    /// Wraps the text as UTF-8 bytes in a stream, which is the form the upload requests take their
    /// file in.
    /// </summary>
    private static MemoryStream File(string text) => new(Encoding.UTF8.GetBytes(text));

    [Fact]
    public async Task A_csv_actor_is_read_renamed_replaced_under_a_new_id_and_deleted_with_its_dependents()
    {
        var store = new InMemoryActorStore();
        // The CSV has a quoted header holding a comma, a row with doubled quotes, a blank line and
        // a row whose second value is empty. The asserts expect two rows, so the blank line is not
        // counted. The name "people" comes from the file name without its extension.
        var created = await new CreateActorUseCase(store).ExecuteAsync(new UploadCsvDatasourceRequest
        {
            FileStream = File("name,\"note, quoted\"\r\nada,\"said \"\"hi\"\"\"\r\n\r\nbob,\n"), FileName = "people.csv", X = 10, Y = 20,
        });
        Assert.Equal(("people", 10.0, 2), (created.Name, created.X, created.RowCount));
        Assert.Equal(["name", "note, quoted"], created.Columns);
        Assert.Equal(["ada", "said \"hi\""], (await store.GetAsync(created.Id))!.Rows[0]);

        // The new name is given with spaces around it, and the later assert expects "staff", so
        // the name must end up trimmed.
        await new RenameActorUseCase(store).ExecuteAsync(new RenameActorRequestModel { ActorId = created.Id, Name = " staff " });
        var updated = await new UpdateActorUseCase(store).ExecuteAsync(new UpdateActorRequest
        {
            ActorId = created.Id, FileStream = File("name\ncy\n"), FileName = "people2.csv",
        });
        // Replacing the file saves the actor under a new id and reports the old id as PreviousId.
        // It also removes the old record, which the Null check below confirms.
        Assert.NotEqual(created.Id, updated.Id);
        Assert.Equal((created.Id, "staff", 1), (updated.PreviousId, updated.Name, updated.RowCount));
        Assert.Null(await store.GetAsync(created.Id));

        // Two copies of the replaced actor are saved as dependents in a chain: r1 refers to the
        // actor and r2 refers to r1. Deleting the actor must therefore reach both of them, giving
        // 2 dependents and an empty store.
        var reader = (await store.GetAsync(updated.Id))! with { Id = "r1", References = [updated.Id] };
        await store.SaveAsync(reader);
        await store.SaveAsync(reader with { Id = "r2", References = ["r1"] });
        var deleted = await new DeleteActorUseCase(store).ExecuteAsync(new DeleteActorRequest { ActorId = updated.Id });
        Assert.Equal(2, deleted.DeletedDependents);
        Assert.Empty(await store.ListAsync());
    }

    /// <summary>
    /// In "tsv" with a header, the "#" line is skipped and "1 \t 2" trims to 1|2. In "lines", each
    /// line is one Value and the first row is x. In "whitespace" without a header, runs of spaces
    /// split the line and the columns are named Column1 and Column2.
    /// </summary>
    [Theory]
    [InlineData("tsv", true, "a\tb\n# note\n1 \t 2\n", "a|b", "1|2")]
    [InlineData("lines", false, "x\n\n y \n", "Value", "x")]
    [InlineData("whitespace", false, "1   2\n", "Column1|Column2", "1|2")]
    public async Task A_text_actor_reads_lines_as_its_format_says(string format, bool header, string text, string columns, string firstRow)
    {
        var store = new InMemoryActorStore();
        var actor = await new CreateActorUseCase(store).ExecuteAsync(new UploadTxtDatasourceRequest
        {
            FileStream = File(text), FileName = "data.txt", Format = format, CommentChar = "#", HasHeader = header, TrimValues = true,
        });
        Assert.Equal(columns, string.Join("|", actor.Columns));
        Assert.Equal(firstRow, string.Join("|", (await store.GetAsync(actor.Id))!.Rows[0]));
    }
}
