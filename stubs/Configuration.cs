// Stand-in for the Torritix TechHub SDK client applications and configuration profiles, not the real SDK: kept in the plug-in's data store.
using System.Data;
using Torritix.Client.Framework.Common.Configurations;
using Torritix.Client.Framework.Common.Logging;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Configurations;
using Torritix.TechHub.Sdk.Common.Configurations;
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.TechHub.Common
{
    /// <summary>A client application.</summary>
    public sealed record ClientApplication(ClientAppId AppId, string Name);
}

namespace Torritix.TechHub.Sdk.Common
{
    /// <summary>The client applications the SDK knows.</summary>
    public static class ApplicationContracts
    {
        /// <summary>The known applications.</summary>
        public static IReadOnlyList<ClientApplication> KnownApplications { get; } =
        [
            new(new ClientAppId("{3f2a6c4e-8b1d-4e2f-9a7c-5d1e0b6f4a21}"), "DDVLite")
        ];

        /// <summary>A known application by name.</summary>
        public static ClientApplication Application(string name) =>
            KnownApplications.FirstOrDefault(a => a.Name == name) ?? throw new KeyNotFoundException($"Unknown application {name}");
    }
}

namespace Torritix.TechHub.Sdk.Common.Configurations
{
    /// <summary>State of a configuration profile.</summary>
    public enum ProfileState
    {
        /// <summary>Not in use.</summary>
        Inactive = 0,

        /// <summary>In use.</summary>
        Active = 1
    }
}

namespace Torritix.Client.Framework.Common.Configurations
{
    /// <summary>A configuration profile: the client applications and datatypes it covers.</summary>
    public interface IConfigurationProfile
    {
        /// <summary>The profile.</summary>
        ProfileId ProfileId { get; }

        /// <summary>Its name.</summary>
        string ProfileName { get; }

        /// <summary>The client applications it covers.</summary>
        IEnumerable<ClientApplication> AssociatedClientApplications { get; }

        /// <summary>The datatypes it covers.</summary>
        IEnumerable<DatatypeId> DatatypeIds { get; }

        /// <summary>Its state.</summary>
        ProfileState State { get; }
    }
}

namespace Torritix.TechHub.Common.Configurations
{
    /// <summary>A configuration profile.</summary>
    public sealed class ConfigurationProfile : IConfigurationProfile
    {
        /// <inheritdoc />
        public required ProfileId ProfileId { get; init; }

        /// <inheritdoc />
        public required string ProfileName { get; init; }

        /// <inheritdoc />
        public IEnumerable<ClientApplication> AssociatedClientApplications { get; init; } = [];

        /// <inheritdoc />
        public IEnumerable<DatatypeId> DatatypeIds { get; init; } = [];

        /// <inheritdoc />
        public ProfileState State { get; init; }
    }
}

namespace Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager.DataStoreSupport
{
    /// <summary>Keeps configuration profiles in three tables of a data store.</summary>
    public sealed class ConfigurationProfileDataManagerHelper
    {
        private readonly DataStore _dataStore;
        private readonly Log _log;
        private RegisteredObject _profiles = null!;
        private RegisteredObject _applications = null!;
        private RegisteredObject _datatypes = null!;

        private ConfigurationProfileDataManagerHelper(DataStore dataStore, Log log)
        {
            _dataStore = dataStore;
            _log = log;
        }

        /// <summary>Creates the tables, named after the prefix, unless they exist.</summary>
        public static async Task<ConfigurationProfileDataManagerHelper> CreateAsync(DataStore dataStore, Log log, string prefix, CancellationToken ct)
        {
            var helper = new ConfigurationProfileDataManagerHelper(dataStore, log);
            var version = new VersionInfo(0, 0, 0, 1);
            helper._profiles = await dataStore.CreateTableReferenceAsync($"{prefix}ConfigurationProfiles", version,
                [new("ProfileId", typeof(Guid), ColumnConstraint.PrimaryKey), new("ProfileName", typeof(string), ColumnConstraint.NotNull),
                 new("State", typeof(int), ColumnConstraint.NotNull)], CreationDisposition.CreateIfNotExists, ct);
            helper._applications = await dataStore.CreateTableReferenceAsync($"{prefix}ConfigurationProfileApplications", version,
                [new("ProfileId", typeof(Guid), ColumnConstraint.NotNull), new("ClientAppId", typeof(Guid), ColumnConstraint.NotNull),
                 new("Name", typeof(string), ColumnConstraint.NotNull)], CreationDisposition.CreateIfNotExists, ct);
            helper._datatypes = await dataStore.CreateTableReferenceAsync($"{prefix}ConfigurationProfileDatatypes", version,
                [new("ProfileId", typeof(Guid), ColumnConstraint.NotNull), new("DatatypeId", typeof(Guid), ColumnConstraint.NotNull)],
                CreationDisposition.CreateIfNotExists, ct);
            return helper;
        }

        /// <summary>Adds the profiles that are not saved yet; a saved one keeps its state.</summary>
        public async Task AddConfigurationProfilesAsync(IEnumerable<ConfigurationProfile> profiles, CancellationToken ct)
        {
            foreach (var profile in profiles)
            {
                if (await GetProfileStateAsync(profile.ProfileId, ct) is not null)
                {
                    continue;
                }

                var id = DataStore.CreateParameter("ProfileId", profile.ProfileId);
                await _dataStore.CreateRecordByReferenceAsync(_profiles,
                    [id, DataStore.CreateParameter("ProfileName", profile.ProfileName), DataStore.CreateParameter("State", (int)profile.State)], ct);
                foreach (var application in profile.AssociatedClientApplications)
                {
                    await _dataStore.CreateRecordByReferenceAsync(_applications,
                        [id, DataStore.CreateParameter("ClientAppId", application.AppId), DataStore.CreateParameter("Name", application.Name)], ct);
                }

                foreach (var datatypeId in profile.DatatypeIds)
                {
                    await _dataStore.CreateRecordByReferenceAsync(_datatypes, [id, DataStore.CreateParameter("DatatypeId", datatypeId)], ct);
                }

                _log.Trace($"Added configuration profile {profile.ProfileName}");
            }
        }

        /// <summary>Every saved profile.</summary>
        public async Task<List<IConfigurationProfile>> LoadConfigurationProfilesAsync(CancellationToken ct)
        {
            var profiles = new List<IConfigurationProfile>();
            using var set = await _dataStore.ReadRecordByReferenceAsync(_profiles, [], cancellationToken: ct);
            foreach (DataRow row in set.Tables[0].Rows)
            {
                var id = DataStore.CreateParameter("ProfileId", row["ProfileId"]);
                using var applications = await _dataStore.ReadRecordByReferenceAsync(_applications, [(id, "=")], cancellationToken: ct);
                using var datatypes = await _dataStore.ReadRecordByReferenceAsync(_datatypes, [(id, "=")], cancellationToken: ct);
                profiles.Add(new ConfigurationProfile
                {
                    ProfileId = new ProfileId(row.Field<string>("ProfileId")!),
                    ProfileName = row.Field<string>("ProfileName")!,
                    State = (ProfileState)Convert.ToInt32(row["State"]),
                    AssociatedClientApplications = applications.Tables[0].AsEnumerable()
                        .Select(a => new ClientApplication(new ClientAppId(a.Field<string>("ClientAppId")!), a.Field<string>("Name")!)).ToList(),
                    DatatypeIds = datatypes.Tables[0].AsEnumerable().Select(d => new DatatypeId(d.Field<string>("DatatypeId")!)).ToList()
                });
            }

            return profiles;
        }

        /// <summary>A profile's state, or null for an unknown profile.</summary>
        public async Task<ProfileState?> GetProfileStateAsync(ProfileId profileId, CancellationToken ct)
        {
            using var set = await _dataStore.ReadRecordByReferenceAsync(_profiles, [(DataStore.CreateParameter("ProfileId", profileId), "=")], cancellationToken: ct);
            return set.Tables[0].Rows.Count == 0 ? null : (ProfileState)Convert.ToInt32(set.Tables[0].Rows[0]["State"]);
        }

        /// <summary>Changes a profile's state; false for an unknown profile.</summary>
        public async Task<bool> UpdateConfigurationProfileStateAsync(ProfileId profileId, ProfileState state, CancellationToken ct) =>
            await _dataStore.UpdateRecordByReferenceAsync(_profiles, DataStore.CreateParameter("ProfileId", profileId),
                [DataStore.CreateParameter("State", (int)state)], ct) == 1;
    }
}
