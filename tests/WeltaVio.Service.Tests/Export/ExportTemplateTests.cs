/*
 * Drives the export-template routes of the shared service host over HTTP with the test token. The
 * first test creates a template, updates it and makes it the default. It then restarts the host,
 * checks that the stored state came through, and deletes the template. The second test checks the
 * status code each route returns for blank, empty, unknown or built-in ids. PostAsync, imported
 * from ExtractionJobTests, fails the test unless the body reports success, so refusals go through
 * AssertStatusAsync, which compares only the status code.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using static WeltaVio.Service.Tests.Extraction.ExtractionJobTests;

namespace WeltaVio.Service.Tests.Export;

/// <summary>Export templates (list, create, update, delete, set-default) through the real host; they outlive a restart.</summary>
[Collection(ServiceHostCollection.Name)]
public sealed class ExportTemplateTests(ServiceHostFactory host)
{
    /// <summary>
    /// Id of a template that is listed after a restart and that the delete route refuses with
    /// Conflict.
    /// </summary>
    private const string Authentic = "00000000-0000-0000-0000-000000000001";

    [Fact]
    public async Task Templates_CreatedUpdatedAndMadeDefault_OutliveARestart_AndDeletingTheDefaultClearsIt()
    {
        using var client = host.CreateClient(ServiceHostFactory.TestToken);
        var created = await PostAsync(client, "/api/export/templates/create", new { Name = "Court copy", FontSizeBody = 12 });
        var id = created.GetProperty("template").GetProperty("id").GetString();
        // A template made through the create route is reported as not built in, unlike the one
        // under Authentic.
        Assert.False(created.GetProperty("template").GetProperty("isBuiltIn").GetBoolean());
        await PostAsync(client, "/api/export/templates/update", new { Id = id, Name = "Court copy v2", FontSizeBody = 14 });
        await PostAsync(client, "/api/export/templates/set-default", new { TemplateId = id });

        // Everything after this runs against the restarted host, so the name, size and default id
        // read below are state that survived the restart.
        await using var restarted = host.Restarted();
        using var again = restarted.CreateClient(ServiceHostFactory.TestToken);
        var list = await PostAsync(again, "/api/export/templates", new { });
        Assert.Equal(id, list.GetProperty("defaultTemplateId").GetString());
        var stored = list.GetProperty("templates").EnumerateArray().Single(t => t.GetProperty("id").GetString() == id);
        // The update replaced both fields: the body size is the 14 sent in the update, not the 12
        // given at creation.
        Assert.Equal(("Court copy v2", 14), (stored.GetProperty("name").GetString(), stored.GetProperty("fontSizeBody").GetInt32()));
        Assert.Contains(list.GetProperty("templates").EnumerateArray(), t => t.GetProperty("id").GetString() == Authentic);

        // The deleted template is the current default, which is the case the last two asserts
        // check.
        await PostAsync(again, "/api/export/templates/delete", new { TemplateId = id });
        list = await PostAsync(again, "/api/export/templates", new { });
        // Deleting the default leaves defaultTemplateId as JSON null rather than the id of the
        // removed template.
        Assert.Equal(JsonValueKind.Null, list.GetProperty("defaultTemplateId").ValueKind);
        Assert.DoesNotContain(list.GetProperty("templates").EnumerateArray(), t => t.GetProperty("id").GetString() == id);
    }

    [Fact]
    public async Task TemplateRoutes_RefuseBlankNames_MissingOrUnknownIds_AndDeletingABuiltIn()
    {
        using var client = host.CreateClient(ServiceHostFactory.TestToken);
        var unknown = Guid.NewGuid();

        // A name of only spaces is refused as blank.
        await AssertStatusAsync(client, HttpStatusCode.BadRequest, "/api/export/templates/create", new { Name = "  " });
        await AssertStatusAsync(client, HttpStatusCode.NotFound, "/api/export/templates/update", new { Id = unknown, Name = "Nobody" });
        // Guid.Empty is answered as a bad request, while a random unknown Guid gets NotFound, so
        // the route tells a missing id apart from an unknown one.
        await AssertStatusAsync(client, HttpStatusCode.BadRequest, "/api/export/templates/set-default", new { TemplateId = Guid.Empty });
        await AssertStatusAsync(client, HttpStatusCode.NotFound, "/api/export/templates/set-default", new { TemplateId = unknown });
        await AssertStatusAsync(client, HttpStatusCode.NotFound, "/api/export/templates/delete", new { TemplateId = unknown });
        await AssertStatusAsync(client, HttpStatusCode.Conflict, "/api/export/templates/delete", new { TemplateId = Authentic });
    }

    /// <summary>
    /// Does not read or parse the body, so it works for refusals whose body need not carry success
    /// true.
    /// </summary>
    private static async Task AssertStatusAsync(HttpClient client, HttpStatusCode status, string path, object body)
        => Assert.Equal(status, (await client.PostAsJsonAsync(path, body)).StatusCode);
}
