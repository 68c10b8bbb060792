using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace ValraVan.Infrastructure.Federation
{
    /// <summary>One connection a node holds to another <c>server</c>: a joined-<c>server</c> record.</summary>
    /// <param name="Fingerprint">The account's join key.</param>
    /// <param name="AccountId">The account the peer granted this host under.</param>
    /// <param name="CredentialExpiresAt">When the bearer credential stops working.</param>
    /// <param name="ServerName">The group on the other end, used as this record's display name.</param>
    /// <param name="Services">The endpoints the peer granted, with the settings each one carried.</param>
    /// <param name="ServerUrl">Where the peer is reached directly, or null when it is not known.</param>
    /// <param name="AccountName">The holder's human identity.</param>
    /// <param name="AccountEmail">The holder's email address.</param>
    public sealed record JoinedServerRecord(
        string Fingerprint,
        string AccountId,
        DateTimeOffset CredentialExpiresAt,
        string ServerName,
        List<JoinedServiceGrant> Services,
        string? ServerUrl = null,
        string? AccountName = null,
        string? AccountEmail = null)
    {
        /// <summary>The name of the granted service whose settings say where the <c>relay</c> sits.</summary>
        public const string RelayService = "relay";

        /// <summary>The setting of the <c>relay</c> service that holds the <c>relay</c>'s base address.</summary>
        public const string RelayBaseUrlKey = "Federation:Relay:BaseUrl";

        /// <summary>The value one setting carried for a service, or null when the service was not granted or did not carry it.</summary>
        public string? Setting(string service, string key) =>
            Services?.FirstOrDefault(x => string.Equals(x.Name, service, StringComparison.OrdinalIgnoreCase))
                ?.Settings?.GetValueOrDefault(key);

        /// <summary>The base address the <c>relay</c> grant carried, or null when there is none.</summary>
        public string? RelayBaseUrl => Setting(RelayService, RelayBaseUrlKey);

        /// <summary>The serialization used for these records: web casing on both ends.</summary>
        public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

        /// <summary>True once no more than a third of the credential's lifetime is left before it expires.</summary>
        public bool ExpiringSoon(DateTimeOffset now, TimeSpan lifetime) => CredentialExpiresAt - now <= lifetime / 3;
    }

    /// <summary>One endpoint a peer granted, and the settings it handed over with it.</summary>
    public sealed record JoinedServiceGrant(string Name, Dictionary<string, string>? Settings);
}
