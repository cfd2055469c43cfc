/*
 * Turns failures from account access and SSH setup into one-line messages for the user. Describe
 * tests the exception type in a fixed order. Access API failures combine an operation label, the
 * HTTP status, a known error code and a remedy. Setup failures map their enum value to fixed text.
 * Network, permission and bad-data failures get generic advice, and anything else gets a
 * catch-all.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using Tunnel.ClientCore.Access;

namespace Tunnel.ClientApp.Access;

/// <summary>
/// Carries the setup reason as an enum, not as message text, so that Describe can choose the
/// wording.
/// </summary>
internal sealed class AccessSetupException(AccessSetupError error) : InvalidOperationException
{
    internal AccessSetupError Error { get; } = error;
}

internal static class AccessErrorMessages
{
    /// <summary>
    /// The first matching type check wins, so an exception that fits several checks gets the
    /// message of the earliest one.
    /// </summary>
    internal static string Describe(Exception error)
    {
        if (error is AccessApiException api)
        {
            // Arms are tried top to bottom. A Link request answered with 400 gets the
            // account-identity message whatever its error code. Codes with no arm of their own
            // fall through to the 401, 403, 429 and 5xx checks, and then to the generic refusal.
            var category = api.ErrorCode switch
            {
                _ when api.Operation == AccessOperation.Link && api.StatusCode == System.Net.HttpStatusCode.BadRequest =>
                    "The server could not identify your signed-in account. Run xtunnel access login again; contact support if it continues.",
                "LICENSE_NOT_FOUND" => "The selected licence does not belong to the signed-in account. Sign in as its owner or choose a licence owned by this account.",
                "LICENSE_NOT_ACTIVE" => "The selected licence is inactive or expired. Activate or renew it, then try again.",
                "MACHINE_NAME_TAKEN" => "This account already has a machine with that name. Choose another name.",
                "USER_NOT_RESOLVED" => "The server could not resolve your account. Run xtunnel access login and try again.",
                _ when api.ErrorCode == "SERVICE_CONFIGURATION_CONFLICT" =>
                    "This machine is already registered with a different backend or licence. Use its registered configuration.",
                _ when api.ErrorCode is "MACHINE_NOT_FOUND" or "SERVICE_NOT_FOUND" =>
                    "The machine or SSH service is unavailable to this account. Check xtunnel access list and register the server if needed.",
                _ when api.ErrorCode is "CREDENTIAL_REVOKED" or "AGENT_UNAUTHORIZED" or "MACHINE_REVOKED" =>
                    "This machine's access was revoked. Run xtunnel access register on the server to enroll it again.",
                _ when api.ErrorCode is "CONNECTION_EXPIRED" or "ACCESS_REVOKED" =>
                    "SSH access was revoked or expired. Check access in the cabinet and reconnect.",
                _ when api.ErrorCode == "ACCESS_AUTH_NOT_CONFIGURED" =>
                    "Account login is not configured on the server. Contact support.",
                _ when api.StatusCode == System.Net.HttpStatusCode.Unauthorized =>
                    "The server did not accept your account login. Run xtunnel access login and try again.",
                _ when api.StatusCode == System.Net.HttpStatusCode.Forbidden =>
                    "This account is not allowed to perform this operation. Check access and licence ownership in the cabinet.",
                _ when api.StatusCode == System.Net.HttpStatusCode.TooManyRequests =>
                    "Too many access requests. Wait a moment and try again.",
                _ when (int)api.StatusCode >= 500 =>
                    "The access service is temporarily unavailable. Try again shortly; contact support if it continues.",
                _ => "The server refused this access request. Check the machine configuration and account access.",
            };
            // Any operation not listed here is labelled "access request".
            var operation = api.Operation switch
            {
                AccessOperation.Link => "account setup",
                AccessOperation.Register => "machine registration",
                AccessOperation.AuthConfiguration => "login configuration",
                AccessOperation.ListServices => "machine list",
                AccessOperation.ResolveService => "machine lookup",
                AccessOperation.Connect => "SSH connection",
                AccessOperation.PrepareProxy => "SSH renewal",
                AccessOperation.AgentConnection => "agent connection",
                _ => "access request",
            };
            // Only the codes listed here are echoed in brackets; any other code the server sends
            // is left out of the message. ACCESS_UNAVAILABLE is echoed but has no wording of its
            // own above, so its text comes from the status checks.
            var code = api.ErrorCode is "LICENSE_NOT_FOUND" or "USER_NOT_RESOLVED" or "MACHINE_NOT_FOUND" or "SERVICE_NOT_FOUND"
                || api.ErrorCode is "LICENSE_NOT_ACTIVE" or "MACHINE_NAME_TAKEN" or "CREDENTIAL_REVOKED" or "AGENT_UNAUTHORIZED"
                || api.ErrorCode is "CONNECTION_EXPIRED" or "ACCESS_UNAVAILABLE" or "SERVICE_CONFIGURATION_CONFLICT"
                || api.ErrorCode is "MACHINE_REVOKED" or "ACCESS_REVOKED"
                || api.ErrorCode is "ACCESS_AUTH_NOT_CONFIGURED"
                    ? ", " + api.ErrorCode : "";
            // For example, Register with status 409 and MACHINE_NAME_TAKEN gives "SSH machine
            // registration failed (HTTP 409, MACHINE_NAME_TAKEN). This account already has a
            // machine with that name. Choose another name."
            return $"SSH {operation} failed (HTTP {(int)api.StatusCode}{code}). {category}";
        }

        // Setup reasons without an arm of their own get the generic "not configured" message.
        if (error is AccessSetupException setup)
            return setup.Error switch
            {
                AccessSetupError.LicenceNotActivated => "SSH registration failed: activate the selected licence on this machine before sharing SSH.",
                AccessSetupError.NoLicences => "No licences are available on this machine. Activate a licence first.",
                AccessSetupError.CabinetMismatch => "The account cabinet differs from this machine's registration. Use its original cabinet.",
                AccessSetupError.RegistrationRequired => "Register this machine first: xtunnel access register.",
                AccessSetupError.RegistrationIncomplete => "SSH registration is incomplete. Run xtunnel access register again.",
                _ => "SSH is not configured on this machine. Register it on the server first.",
            };
        if (error is HttpRequestException) return "Could not reach the account or SSH service. Check your connection and server address, then try again.";
        if (error is UnauthorizedAccessException) return "Could not read or save local access state. Check permissions on your xtunnel state directory.";
        if (error is JsonException or InvalidDataException) return "The access service or local state returned invalid data. Check the CLI version; contact support if it continues.";
        // Reached for any exception type not matched above.
        return "SSH access setup failed. Check account login, machine registration, licence and connectivity.";
    }
}
