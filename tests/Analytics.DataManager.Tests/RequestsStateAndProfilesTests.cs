/*
 * Tests the plug-in's storage of custom alert requests, datatype states and configuration
 * profiles, each test on its own PluginHost. Request builds a request for the shared client,
 * datatype and a chosen item, with a random request id and a two-hour duration. SaveAsync stores
 * requests one at a time. Retrieve and load called on the plug-in itself leave out expired
 * requests, while the same calls made through IDataManagement return expired ones too.
 */
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Analytics.DataManager;
using Torritix.TechHub.Common.Exceptions;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Common.PluginInterfaces.ClientRequestHandler;
using Torritix.TechHub.DataManager.Interfaces.Models;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.Configurations;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager;
using Torritix.TechHub.Sdk.Exceptions.DataManager;

namespace Analytics.DataManager.Tests;

public class RequestsStateAndProfilesTests
{
    /// <summary>
    /// Each test has its own file, so these fixed ids can be reused across tests without clashing.
    /// </summary>
    private static readonly ClientAppId Client = new("1b2c3d4e-0000-4000-8000-000000000001");
    private static readonly DatatypeId Datatype = new("1b2c3d4e-0000-4000-8000-000000000002");
    private static readonly ItemId Cpu = new("cpu?Guid=1b2c3d4e-0000-4000-8000-000000000003");

    private static CustomAlertRequestData Request(ItemId item, bool expired = false, ClientAppId? client = null, DatatypeId? datatype = null) => new()
    {
        ClientAppId = client ?? Client,
        DatatypeId = datatype ?? Datatype,
        ItemId = item,
        RequestId = new CustomAlertRequestId(Guid.NewGuid()),
        Parameters = new AlertParameters(new Dictionary<string, string> { ["Threshold"] = "90" }),
        Received = DateTimeOffset.UtcNow.AddHours(expired ? -3 : -1),
        Duration = TimeSpan.FromHours(2)
    };

    private static async Task SaveAsync(PluginHost host, params CustomAlertRequestData[] requests)
    {
        foreach (var request in requests)
        {
            await host.Plugin.SaveCustomAlertRequestAsync(request, CancellationToken.None);
        }
    }

    [Fact]
    public async Task A_saved_custom_alert_request_comes_back_with_all_its_fields()
    {
        await using var host = await PluginHost.StartAsync();
        var saved = Request(Cpu);
        await SaveAsync(host, saved);

        var request = Assert.Single(await host.Plugin.RetrieveCustomAlertRequestsAsync(Client, Datatype, Cpu).ToListAsync());
        Assert.Equal(saved.ClientAppId, request.ClientAppId);
        Assert.Equal(saved.DatatypeId, request.DatatypeId);
        Assert.Equal(saved.ItemId, request.ItemId);
        Assert.Equal(saved.RequestId, request.RequestId);
        // Parameters are compared by their Values dictionary rather than by reference, so this
        // checks a real round trip through storage.
        Assert.Equal(saved.Parameters!.Values, request.Parameters!.Values);
        Assert.Equal(saved.Received, request.Received);
        Assert.Equal(saved.Duration, request.Duration);
        // Expires is compared as well, so the stored Received and Duration must reproduce the same
        // expiry.
        Assert.Equal(saved.Expires, request.Expires);
    }

    [Fact]
    public async Task Retrieve_returns_the_clients_unexpired_requests_for_one_item_or_all_items()
    {
        await using var host = await PluginHost.StartAsync();
        var cpu = Request(Cpu);
        var fan = Request(new ItemId("fan?Guid=1b2c3d4e-0000-4000-8000-000000000004"));
        // Only cpu and fan should match. The other three each differ in exactly one respect
        // (expired, another client, another datatype), so each exclusion rule is tested on its
        // own.
        await SaveAsync(host, cpu, fan, Request(Cpu, expired: true), Request(Cpu, client: new ClientAppId(Guid.NewGuid())),
            Request(Cpu, datatype: new DatatypeId(Guid.NewGuid())));

        var one = await host.Plugin.RetrieveCustomAlertRequestsAsync(Client, Datatype, Cpu).Select(r => r.RequestId).ToListAsync();
        // Used as a filter on this call, ItemId.All selects every item of the client and datatype.
        var all = await host.Plugin.RetrieveCustomAlertRequestsAsync(Client, Datatype, ItemId.All).Select(r => r.RequestId).ToListAsync();

        Assert.Equal([cpu.RequestId], one);
        Assert.Equal(new[] { cpu.RequestId, fan.RequestId }.ToHashSet(), all.ToHashSet());
        // The set comparison ignores order, and the count catches a duplicate that the set would
        // hide.
        Assert.Equal(2, all.Count);
    }

    [Fact]
    public async Task The_explicit_retrieve_returns_every_matching_request_expired_or_not()
    {
        await using var host = await PluginHost.StartAsync();
        // Both requests are stored with ItemId.All as their own item.
        var (expired, current) = (Request(ItemId.All, expired: true), Request(ItemId.All));
        await SaveAsync(host, expired, Request(Cpu), current);
        // The cast reaches the IDataManagement versions of the same-named methods, which include
        // expired requests.
        var management = (IDataManagement)host.Plugin;

        var requests = await management.RetrieveCustomAlertRequestsAsync(Client, Datatype, ItemId.All, CancellationToken.None).ToListAsync();
        // The Cpu request is expected to be absent. Here ItemId.All matches only requests stored
        // with ItemId.All, unlike the plug-in's own retrieve, where it matched cpu and fan.
        Assert.Equal(new[] { expired.RequestId, current.RequestId }.ToHashSet(), requests.Select(r => r.RequestId).ToHashSet());
        Assert.Equal(expired.Parameters!.Values, requests.Single(r => r.RequestId == expired.RequestId).Parameters!.Values);
        // An unknown client gives an empty sequence rather than an exception.
        Assert.Empty(await management.RetrieveCustomAlertRequestsAsync(new ClientAppId(Guid.NewGuid()), Datatype, Cpu, CancellationToken.None).ToListAsync());
    }

    [Fact]
    public async Task Load_returns_the_unexpired_requests_and_the_explicit_load_all_of_them()
    {
        await using var host = await PluginHost.StartAsync();
        var current = Request(Cpu);
        var expired = Request(ItemId.All, expired: true);
        await SaveAsync(host, current, expired);

        var unexpired = await host.Plugin.LoadCustomAlertRequestsAsync(CancellationToken.None);
        var all = await ((IDataManagement)host.Plugin).LoadCustomAlertRequestsAsync(CancellationToken.None);

        // The plug-in's load keeps only the unexpired Cpu request.
        Assert.Equal(current.RequestId, Assert.Single(unexpired).RequestId);
        Assert.Equal(new[] { current.RequestId, expired.RequestId }.ToHashSet(), all.Select(r => r.RequestId).ToHashSet());
        // ItemId.All must also survive storage as a stored item value, not only work as a filter.
        Assert.Equal(ItemId.All, all.Single(r => r.RequestId == expired.RequestId).ItemId);
    }

    [Fact]
    public async Task Remove_deletes_a_request_and_refuses_an_unknown_id()
    {
        await using var host = await PluginHost.StartAsync();
        var request = Request(Cpu);
        await SaveAsync(host, request);

        await host.Plugin.RemoveCustomAlertRequestAsync(request.RequestId, CancellationToken.None);

        Assert.Empty(await ((IDataManagement)host.Plugin).LoadCustomAlertRequestsAsync(CancellationToken.None));
        // A second remove of the same id throws, so a missing id is an error rather than a silent
        // no-op.
        await Assert.ThrowsAsync<NoRecordsDeletedException>(() => host.Plugin.RemoveCustomAlertRequestAsync(request.RequestId, CancellationToken.None));
    }

    [Fact]
    public async Task A_datatype_state_is_saved_once_loaded_and_updated()
    {
        await using var host = await PluginHost.StartAsync();

        await host.Plugin.SaveIfNotFoundDatatypeStateAsync(Datatype, "Cpu", new Version(1, 2), DatatypeState.Enabled, CancellationToken.None);
        // The second save finds the existing row and does nothing, so Disabled is not written and
        // Enabled remains.
        await host.Plugin.SaveIfNotFoundDatatypeStateAsync(Datatype, "Cpu", new Version(1, 2), DatatypeState.Disabled, CancellationToken.None);
        Assert.Equal(DatatypeState.Enabled, await host.Plugin.LoadDatatypeStateAsync(Datatype, CancellationToken.None));

        // The update returns true because a row for the datatype exists.
        Assert.True(await host.Plugin.UpdateDatatypeStateAsync(Datatype, DatatypeState.Disabled, CancellationToken.None));
        Assert.Equal(DatatypeState.Disabled, await host.Plugin.LoadDatatypeStateAsync(Datatype, CancellationToken.None));
    }

    [Fact]
    public async Task An_unknown_datatype_loads_as_0_and_is_not_updated()
    {
        await using var host = await PluginHost.StartAsync();

        // The state is compared as int because the test expects the zero value of the enum for a
        // datatype that was never saved.
        Assert.Equal(0, (int)await host.Plugin.LoadDatatypeStateAsync(Datatype, CancellationToken.None));
        // The update reports false instead of creating a row or throwing.
        Assert.False(await host.Plugin.UpdateDatatypeStateAsync(Datatype, DatatypeState.Enabled, CancellationToken.None));
    }

    [Fact]
    public async Task The_two_known_configuration_profiles_are_loaded()
    {
        await using var host = await PluginHost.StartAsync();

        // ToDictionary throws on a repeated name, so this line also checks that profile names are
        // distinct.
        var profiles = (await host.Plugin.LoadConfigurationProfilesAsync(CancellationToken.None)).ToDictionary(p => p.ProfileName);

        // The keys are sorted so the check does not depend on the order in which profiles are
        // loaded.
        Assert.Equal(["DDV_Data_Parity", "Generic_Profile"], profiles.Keys.Order());
        var parity = profiles["DDV_Data_Parity"];
        Assert.Equal(new ProfileId("{087caa3e-1d04-4ac5-ab49-027a314bbfa3}"), parity.ProfileId);
        Assert.Equal(ApplicationContracts.Application("DDVLite"), Assert.Single(parity.AssociatedClientApplications));
        // Only distinct ids are counted, so repeated ids in the list would not fail this check.
        Assert.Equal(66, parity.DatatypeIds.Distinct().Count());
        var generic = profiles["Generic_Profile"];
        Assert.Equal("SampleSubAgent", Assert.Single(generic.AssociatedClientApplications).Name);
        Assert.Empty(generic.DatatypeIds);
        // Both profiles start out Active.
        Assert.All(profiles.Values, p => Assert.Equal(ProfileState.Active, p.State));
    }

    [Fact]
    public async Task Loading_profiles_before_the_base_is_initialized_is_refused()
    {
        // InitializeAsync is never called on this plug-in.
        var plugin = new AnalyticsDataManager(new StandInAgent());

        // Profile loading fails at once with PluginNotReadyException; it does not wait for
        // readiness the way LoadDatatypeStateAsync does in StartTests.
        await Assert.ThrowsAsync<PluginNotReadyException>(() => plugin.LoadConfigurationProfilesAsync(CancellationToken.None));
        // No PluginHost owns this plug-in, so the test stops it directly.
        plugin.OnStopPlugin();
    }

    [Fact]
    public async Task A_profile_state_is_updated_and_read_back_and_an_unknown_profile_has_none()
    {
        await using var host = await PluginHost.StartAsync();
        var generic = new ProfileId("{75093bec-c81f-43ba-b2d1-885c29552202}");

        // The update returns true for a known profile.
        Assert.True(await host.Plugin.UpdateConfigurationProfileStateAsync(generic, ProfileState.Inactive, CancellationToken.None));

        Assert.Equal(ProfileState.Inactive, await host.Plugin.GetProfileStateAsync(generic, CancellationToken.None));
        // Changing one profile leaves the other Active.
        Assert.Equal(ProfileState.Active, await host.Plugin.GetProfileStateAsync(new("{087caa3e-1d04-4ac5-ab49-027a314bbfa3}"), CancellationToken.None));
        // An unknown profile gives null rather than throwing.
        Assert.Null(await host.Plugin.GetProfileStateAsync(new ProfileId(Guid.NewGuid()), CancellationToken.None));
    }
}
