/*
 * Plain data shapes for the gateway's account calls: the sign-in and sign-up options, an anonymous
 * session with its use counters, the reply to a code request, the tokens of a completed sign-in
 * and a logout's outcome. An exception carries a failed call's status and error code. None of the
 * classes holds logic, so each value stays exactly as it was set.
 */
using System;

namespace ExcelAiAddin.Core.Configuration
{
    /// <summary>
    /// A gateway account call that failed: the HTTP status, the gateway's error code and its
    /// message.
    /// </summary>
    public sealed class GatewayAuthException : Exception
    {
        /// <summary>
        /// The message reaches Exception.Message through the base constructor. The status and error
        /// code are fixed here and are get-only afterwards, so a handler can branch on them but
        /// cannot change them.
        /// </summary>
        public GatewayAuthException(int statusCode, string errorCode, string message)
            : base(message)
        {
            StatusCode = statusCode;
            ErrorCode = errorCode;
        }

        public int StatusCode { get; }
        public string ErrorCode { get; }
    }

    public sealed class GatewayAuthOptionsResult
    {
        public bool PhoneLoginEnabled { get; set; }
        public bool EmailLoginEnabled { get; set; }
        public bool PhoneRegisterEnabled { get; set; }
        public bool EmailRegisterEnabled { get; set; }
        public string DefaultLoginMethod { get; set; }
        public string DefaultRegisterMethod { get; set; }
        public bool RegistrationLegalRequired { get; set; }
        public string TermsVersion { get; set; }
        public string PrivacyPolicyVersion { get; set; }
        public string TermsUrl { get; set; }
        public string PrivacyPolicyUrl { get; set; }
    }

    public sealed class GatewayAnonymousSessionResult
    {
        public string AnonymousId { get; set; }
        public string AnonymousToken { get; set; }
        public string UserId { get; set; }
        public string DisplayName { get; set; }
        public string TrialStatus { get; set; }
        /// <summary>
        /// The counters are independent ints, and nothing here keeps RemainingUses equal to
        /// GrantedUses minus UsedUses, so read each one as it is given.
        /// </summary>
        public int GrantedUses { get; set; }
        public int UsedUses { get; set; }
        public int RemainingUses { get; set; }
        public int RegisterBonusUses { get; set; }
        public int WarningRemainingUses { get; set; }
    }

    /// <summary>
    /// Answer to a request for an email or phone code; DebugCode is filled only when the gateway
    /// has no delivery configured.
    /// </summary>
    public sealed class GatewayEmailCodeStartResult
    {
        public bool Accepted { get; set; }
        public string Email { get; set; }
        public string PhoneNumber { get; set; }
        /// <summary>
        /// Unless set, ExpiresAt stays at default(DateTimeOffset), the minimum value, which
        /// compares as long past.
        /// </summary>
        public DateTimeOffset ExpiresAt { get; set; }
        public bool DeliveryConfigured { get; set; }
        public string DebugCode { get; set; }
    }

    public sealed class GatewayEmailAuthResult
    {
        public string UserId { get; set; }
        public string Email { get; set; }
        public string PhoneNumber { get; set; }
        public string CountryCode { get; set; }
        public string Language { get; set; }
        public int TimeZoneOffsetMinutes { get; set; }
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        /// <summary>
        /// Both expiry times also stay at DateTimeOffset's minimum value unless set, so an unset
        /// expiry compares as already passed.
        /// </summary>
        public DateTimeOffset AccessTokenExpiresAt { get; set; }
        public DateTimeOffset RefreshTokenExpiresAt { get; set; }
    }

    public sealed class GatewayLogoutResult
    {
        public bool LoggedOut { get; set; }
        public int Revoked { get; set; }
    }
}
