using System.Text.Json;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using WeltaVio.App.Client.Components;
using WeltaVio.App.Client.Components.Settings;
using WeltaVio.App.Client.Pages;
using WeltaVio.App.Client.Services;
using WeltaVio.App.Client.Services.Redaction;
using WeltaVio.Core.IPC.Messages.Requests;
using WeltaVio.Core.Models;
using WeltaVio.Core.Models.Dtos;
using WeltaVio.Core.Models.Dtos.Redaction;
using WeltaVio.Devices.Contracts.IPC.Messages.Requests;
using WeltaVio.Devices.Contracts.Models.Dtos;

namespace WeltaVio.App.Client.Tests;

/// <summary>The Browse page from the program's own registrations: the rail switches the four sections, each reading its endpoints.</summary>
public sealed class SectionTests : BunitContext, IAsyncLifetime
{
    private readonly ServiceStub _service = new ServiceStub()
        // As the service: chats only for a device named in the request.
        .Answer("/api/chats", request => request.Headers.TryGetValues("X-Device-Udid", out var udid) && udid.Single() == "00008030-0011223344556677"
            ? ServiceStub.Json(new GetChatsResponse
            {
                Success = true,
                Chats = [new ChatDto { ChatId = "chat-1", DisplayName = "Ada Lovelace", LastMessageDate = DateTime.UtcNow, HasContact = true }],
            })
            : ServiceStub.Json(new { error = "Device UDID is required" }, System.Net.HttpStatusCode.BadRequest))
        .Answer("/api/messages", new GetMessagesResponse { Success = true, Messages = [new MessageDto { MessageId = "m-1", DecodedText = "See you at noon", MessageDate = DateTime.UtcNow }] })
        .Answer("/api/devices", new GetDevicesResponse
        {
            Success = true,
            Devices = [new DeviceInfo { Udid = "00008030-0011223344556677", DeviceName = "Ada's iPhone", DeviceModel = "iPhone15,2", IsConnected = true }],
        })
        .Answer("/api/settings/get", new GetServiceSettingsResponse { Success = true, StorageRoot = "/data/weltavio" })
        .Answer("/api/status", new GetStatusResponse { Success = true, ServiceVersion = "1.2.3", Status = "Running" })
        .Answer("/api/updates/status", new GetUpdateStatusResponse { Success = true });

    public SectionTests()
    {
        DefaultWaitTimeout = TimeSpan.FromSeconds(10);
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddClient(_service);
    }

    Task IAsyncLifetime.InitializeAsync() => Task.CompletedTask;

    // Hub subscribers dispose asynchronously only.
    Task IAsyncLifetime.DisposeAsync() => base.DisposeAsync().AsTask();

    [Fact]
    public void The_rail_switches_the_sections_and_each_reads_its_endpoints()
    {
        var page = Render<Browse>();

        page.WaitForAssertion(() => Assert.Contains("Ada Lovelace", page.Find("[data-testid='browse']").TextContent));
        Assert.NotNull(page.Find("[data-testid='nav-rail-messages'][aria-current='page']"));
        // A fresh page makes the first device active and asks for chats once, for it.
        Assert.Single(_service.Requests, path => path == "/api/chats");

        // An open chat resets the free tier's redaction counts on each render, and the page re-renders on each
        // change: a reset that changes nothing raises none, so opening a chat settles with its messages shown.
        var changes = 0;
        var redaction = Services.GetRequiredService<IChatRedactionState>();
        redaction.Changed += () => changes++;
        redaction.ResetCounts();
        Assert.Equal(0, changes);
        page.Find("[data-testid='chat-row']").Click();
        page.WaitForAssertion(() => Assert.Contains("See you at noon", page.Find("[data-testid='browse']").TextContent));
        Assert.Equal(0, changes);

        page.Find("[data-testid='nav-rail-devices']").Click();
        page.WaitForAssertion(() => Assert.Contains("Ada's iPhone", page.Find("[data-testid='section-devices']").TextContent));
        Assert.Contains("iPhone 14 Pro", page.Find("[data-testid='section-devices']").TextContent);

        var before = _service.Requests.Count;
        page.Find("[data-testid='nav-rail-settings']").Click();
        page.WaitForAssertion(() => Assert.Contains("/api/settings/get", _service.Requests.Skip(before)));
        Assert.Contains("Appearance", page.Find("[data-testid='section-settings']").TextContent);

        page.Find("[data-testid='nav-rail-support']").Click();
        page.WaitForAssertion(() => Assert.Contains("/api/status", _service.Requests));
        Assert.NotNull(page.Find("[data-testid='section-support']"));
        Assert.Empty(page.FindAll("[data-testid='section-devices']"));
    }

    [Fact]
    public async Task The_storage_tabs_export_folder_is_loaded_on_open_and_sent_on_save()
    {
        UpdateServiceSettingsRequest? sent = null;
        _service
            .Answer("/api/settings/get", new GetServiceSettingsResponse { Success = true, StorageRoot = "/data/weltavio", DefaultExportFolder = "/data/exports" })
            .Answer("/api/settings/update", request =>
            {
                sent = JsonSerializer.Deserialize<UpdateServiceSettingsRequest>(request.Content!.ReadAsStream(), JsonSerializerOptions.Web);
                return ServiceStub.Json(new UpdateServiceSettingsResponse { Success = true });
            });
        var shell = Render<SettingsShell>();

        await shell.InvokeAsync(() => shell.Find("[data-testid='settings-tab-Storage']").Click());
        shell.WaitForAssertion(() => Assert.Equal("/data/exports", shell.Find("[data-testid='settings-export-folder-input']").GetAttribute("value")));
        shell.Find("[data-testid='settings-export-folder-input']").Change("/srv/exports");
        shell.WaitForElement("[data-testid='settings-general-save']:not([disabled])").Click();

        shell.WaitForAssertion(() => Assert.Contains("Settings saved.", shell.Markup));
        Assert.Equal("/srv/exports", sent!.DefaultExportFolder);
    }

    [Fact]
    public void A_masked_redaction_keeps_the_hidden_words_out_of_the_page_until_revealed()
    {
        var message = new MessageDto { MessageId = "m-1", DecodedText = "PIN is 4711", MessageDate = DateTime.UtcNow };
        var bubble = Render<MessageBubble>(p => p
            .Add(b => b.Message, message)
            .Add(b => b.Redactions, new EffectiveRedactionSetDto("m-1", false, [new RedactionSpanDto(7, 11, "ManualSpan")])));

        Assert.Contains("PIN is", bubble.Markup);
        Assert.DoesNotContain("4711", bubble.Markup);

        bubble.Render(p => p.Add(b => b.IsRedactionMasked, false));
        Assert.Equal("4711", bubble.Find("[data-testid='message-redacted-run']").TextContent);
    }

    [Fact]
    public async Task The_shells_help_integrity_report_shows_the_active_devices_report_over_any_section()
    {
        const string udid = "00008030-0011223344556677";
        _service
            .Answer("/api/devices", new GetDevicesResponse { Success = true, Devices = [] })
            .Answer("/api/integrity-report", request => request.Headers.TryGetValues("X-Device-Udid", out var header) && header.Single() == udid
                ? ServiceStub.Json(new GetIntegrityReportResponse
                {
                    Success = true,
                    Report = new IntegrityReport
                    {
                        Chats = [new ChatIntegrity
                        {
                            ChatId = "chat-1", DisplayName = "Ada Lovelace", IntegrityStatus = IntegrityStatus.Warn, IosSourceCount = 12, ExtractedCount = 11,
                            ResolvedCount = 11, UnresolvedCount = 1, PlaceholderOnlyCount = 0, BundleContentCount = 0, FilteredReactionCount = 0,
                            FilteredReplyCount = 0, LastAuditedAt = DateTime.UtcNow,
                        }],
                    },
                })
                : ServiceStub.Json(new { error = "Device UDID is required" }, System.Net.HttpStatusCode.BadRequest));
        var page = Render<Browse>();
        var shell = Services.GetRequiredService<ShellCommandReceiver>();

        // With no active device nothing opens.
        await shell.Receive(ShellCommandReceiver.IntegrityReportToken);
        Assert.Empty(page.FindAll("[data-testid='integrity-report-dialog']"));
        Assert.DoesNotContain("/api/integrity-report", _service.Requests);

        Services.GetRequiredService<IActiveDeviceProvider>().SetActiveDevice(udid);
        page.Find("[data-testid='nav-rail-settings']").Click();
        await shell.Receive("shell.help.integrityReport");
        var row = page.Find("[data-testid='integrity-report-row']").TextContent;
        Assert.Contains("Ada Lovelace", row);
        Assert.Contains("Warning", row);
        Assert.NotNull(page.Find("[data-testid='section-settings']"));

        page.Find("[data-testid='integrity-report-dialog-backdrop']").Click();
        Assert.Empty(page.FindAll("[data-testid='integrity-report-dialog']"));
    }
}
