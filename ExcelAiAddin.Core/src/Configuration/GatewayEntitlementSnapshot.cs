/*
 * Plain data holder for a gateway entitlement reply: the user, the entitlement details and
 * controls, the market and site domain, plus a server time and a fetch time.
 */
using System;

namespace ExcelAiAddin.Core.Configuration
{
    public sealed class GatewayEntitlementSnapshot
    {
        public GatewayEntitlementUser User { get; set; }

        public GatewayEntitlementDetails Entitlement { get; set; }

        public GatewayEntitlementControls Controls { get; set; }

        public string Market { get; set; }

        /// <summary>当前品牌站点域名。</summary>
        public string SiteDomain { get; set; }

        public DateTimeOffset ServerTime { get; set; }

        /// <summary>
        /// Nothing in these classes sets ServerTime or FetchedAt, so both keep their default value
        /// until a caller assigns them.
        /// </summary>
        public DateTimeOffset FetchedAt { get; set; }
    }

    public sealed class GatewayEntitlementUser
    {
        public string UserId { get; set; }

        public string Email { get; set; }

        public string PhoneNumber { get; set; }

        public string DisplayName { get; set; }

        public string CountryCode { get; set; }

        public string Language { get; set; }

        public string Status { get; set; }
    }
}
