using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using WeltaVio.TestSupport;

namespace WeltaVio.Service.Tests.Extraction;

/// <summary>The extraction job (POST /api/extract) and the reports on what it wrote, through the real host.</summary>
[Collection(ExtractedServiceCollection.Name)]
public sealed class ExtractionJobTests(ExtractedServiceFixture service)
{
    [Fact]
    public async Task Extract_FillsTheDeviceDatabase_AndTheReportRouteReturnsItsReport()
    {
        var report = await PostAsync("/api/extraction-report", new { });
        var r = report.GetProperty("report");
        Assert.Equal("Success", r.GetProperty("result").GetString());
        Assert.Equal(BackupFixture.Udid, r.GetProperty("deviceUdid").GetString());
        Assert.Equal(BackupFixture.Messages.Length, r.GetProperty("messages").GetProperty("extracted").GetInt32());

        Assert.Equal(3L, Scalar("SELECT COUNT(*) FROM Chats"));
        Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM Chats WHERE IsGroup = 1 AND DisplayName = 'Weekend plans'"));
        Assert.Equal((long)BackupFixture.Messages.Length, Scalar("SELECT COUNT(*) FROM Messages"));
        Assert.Equal(BackupFixture.AttributedOnlyText, Scalar("SELECT Content FROM Messages WHERE IosGuid = 'M3'"));
        Assert.Equal(2L, Scalar("SELECT COUNT(*) FROM Attachments"));
    }

    private async Task<JsonElement> PostAsync(string path, object body)
    {
        var response = await service.Client.PostAsJsonAsync(path, body);
        var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        Assert.True(json.GetProperty("success").GetBoolean(), $"{path}: {json}");
        return json;
    }

    private object? Scalar(string sql)
    {
        using var connection = new SqliteConnection($"Data Source={service.DatabasePath};Mode=ReadOnly;Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        return command.ExecuteScalar();
    }
}
