using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using NReco.Logging.File;
using Polly;
using Polly.Retry;
using Tunnel.ClientCore.Access;
using Tunnel.ClientCore.Configuration;
using Tunnel.ClientCore.Degraded;
using Tunnel.ClientCore.Events;
using Tunnel.ClientCore.Exceptions;
using Tunnel.ClientCore.Handshake;
using Tunnel.ClientCore.Identity;
using Tunnel.ClientCore.Infrastructure;
using Tunnel.ClientCore.Licensing;
using Tunnel.ClientCore.Reconnect;
using Tunnel.ClientCore.Lifecycle;
using Tunnel.ClientCore.Ssh;
using Tunnel.ClientCore.StateMachine;
using Tunnel.ClientCore.Supervision;
using Tunnel.ClientCore.Tcp;
using Tunnel.ClientCore.Transport;
using Tunnel.ClientCore.Transport.Mux;
using Tunnel.ClientCore.Transport.Tls;
using Tunnel.ClientCore.Transport.Wss;
using Tunnel.ClientCore.Wire;
using Tunnel2.ProxyEntry.Client;
using Tunnel2.ProxyEntry.Infrastructure.Contracts;
using Tunnel2.TunnelServer.Infrastructure.Contracts;
using Tunnel2.TunnelServer.Infrastructure.Contracts.V2;

namespace Tunnel.ClientCore;

/// <summary>
/// Main tunnel client supporting both HTTP and TCP modes.
/// Protocol dispatch based on TunnelMetadata.Protocol
/// </summary>
public sealed partial class TunnelClient : IDisposable
{
    public async Task StartAsync(CancellationToken externalToken = default)
    {
        _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(externalToken);
        var cancellationToken = _cancellationTokenSource.Token;
        ResetSessionQueues();

        // Log that TunnelClient started
        _eventBus?.Publish(new LogMessageReceived { Level = "INFO", Message = $"TunnelClient started (EventBus={(_eventBus != null ? "OK" : "NULL")})" });

        // Bootstrap side-channel: probe local loopback :8080/:8443 when
        // --enable-local-analyzer is set. Runs in parallel with the mux tunnel connect
        // and does not affect the data-plane route.
        if (_tunnelClientOptions.EnableLocalAnalyzer)
        {
            _httpAnalyzerTask = StartLocalAnalyzerAsync(cancellationToken);
        }

        ConsoleHelper.WriteLine($"[CLIENT] Control-plane: {_tunnelClientOptions.TunnelServerHost}:{_tunnelClientOptions.TunnelServerPort}");
        ConsoleHelper.WriteLine($"[CLIENT] Backend: HTTP → {_tunnelClientOptions.BackendHost}:{_tunnelClientOptions.BackendPort}");
        ConsoleHelper.WriteLine($"[CLIENT] Pool size: {_tunnelClientOptions.PoolSize} connection(s)");

        ConsoleHelper.WriteLine("[CLIENT RECONNECT] Step 1: Connecting to TunnelServer (control-plane)...");
        ConsoleHelper.WriteLine("[CLIENT] Transport: MUX (Nerdbank.Streams MultiplexingStream)");

        var wssControlUrl = _tunnelClientOptions.WssControlRescueUrl;
        LeaseDeclaringWait.Before(
            _tunnelClientOptions.AutoTunnelIdentity,
            ControlPlaneConnectionFactory.ConnectTimeout + WebSocketTransportConnector.ConnectTimeout);

        await using var controlPlaneConnection = await ControlPlaneConnectionFactory.ConnectWithRescueAsync(
            _tunnelClientOptions.TunnelServerHost,
            _tunnelClientOptions.TunnelServerPort,
            wssControlUrl,
            _tunnelClientOptions.InsecureSkipTlsVerification,
            line => ConsoleHelper.WriteLine(line),
            cancellationToken);

        ConsoleHelper.WriteLine("[CLIENT] Control-plane TLS established");
        ConsoleHelper.WriteLine("[CLIENT RECONNECT] Step 2: TLS handshake complete");
        ConsoleHelper.WriteLine($"[CLIENT RECONNECT] Step 3: Sending handshake to TunnelServer (protocol={_tunnelClientOptions.Protocol})...");
        
        // Log reconnect mode if _tunnelId is set
        if (_tunnelId.HasValue)
        {
            ConsoleHelper.WriteLine($"[CLIENT PHASE7] Reconnect mode: reusing TunnelId={_tunnelId.Value}");
        }
        else if (_tunnelClientOptions.RequestedTunnelId.HasValue)
        {
            ConsoleHelper.WriteLine($"[CLIENT PHASE7] Requested tunnel mode: presenting TunnelId={_tunnelClientOptions.RequestedTunnelId.Value}");
        }
        else
        {
            ConsoleHelper.WriteLine("[CLIENT PHASE7] New tunnel mode: server will assign TunnelId");
        }
        
        // License discovery and selection
        // If user specified --license-id, use it; otherwise send null to request discovery
        string? selectedLicenseId = _tunnelClientOptions.SelectedLicenseId;
        bool forceReplace = _tunnelClientOptions.ForceReplace;
        
        // Always perform first handshake (with or without SelectedLicenseId)
        if (selectedLicenseId == null)
        {
            ConsoleHelper.WriteLine($"[CLIENT LICENSE] Phase 1: License discovery handshake (SelectedLicenseId=null)...");
        }
        else
        {
            ConsoleHelper.WriteLine($"[CLIENT LICENSE] License specified: {LicenseMask.Mask(selectedLicenseId)} (ForceReplace={forceReplace})");
        }
        
        // Auto-tunnel sessions are single-use,
        // so an equal preferred/restored tunnel id must not become this
        // pool connection's tunnelKey. Create a fresh id where required
        // before building the pool's handshake prototype.
        var handshakeTunnelId = PrepareAutoTunnelSlot(
            selectedLicenseId ?? _tunnelClientOptions.SecretToken,
            forceReplace,
            cancellationToken);

        _bindingLicenseSecret = selectedLicenseId ?? _tunnelClientOptions.SecretToken;

        var hardwareThumbprint = GetHardwareThumbprint();
        var secretToken = _tunnelClientOptions.SecretToken;
        var protocol = _tunnelClientOptions.Protocol;
        var tunnelId = EffectiveTunnelId;
        var licenseId = selectedLicenseId;
        var flagForceReplace = forceReplace;
        var flagResilienceVersion = (int?)2; // client-side reconnect supported
        var requestedPrimaryHost = _tunnelClientOptions.RequestedPrimaryHost;
        var requestedTunnelId = handshakeTunnelId;
        var privateSshKeyHash = _tunnelClientOptions.PrivateSsh?.KeyHash;
        string? accountLicenseSecret = null;
        if (_tunnelClientOptions.AccountPrivateSsh != null)
        {
            accountLicenseSecret = await _tunnelClientOptions.AccountPrivateSsh.BindPermitAsync(cancellationToken);
        }
        // Loopback account-agent attach manufactures hardware identity from the
        // configured MachineId instead of reading the selected legacy binding.
        var accountMachineId = _tunnelClientOptions.AccountPrivateSsh?.MachineId;
        // The handshake advertises what this client serves: control commands when a supervisor
        // dispatches them, remote configuration when the managed launch lets this run advertise it.
        var controlReady = _eventBus?.GetSubscriberCount<StopRequested>() > 0;
        var managedConfigurationReady = _tunnelClientOptions.ManagedRunContext is { } managedRun
            && _tunnelClientOptions.ManagedConfiguration is IManagedConfigurationEligibility eligibility
            && tunnelId is { } managedTunnelId
            && eligibility.CanAdvertise(managedRun, managedTunnelId);

        var handshakePayload = HandshakePayloadFactory.Create(
            hardwareThumbprint,
            secretToken,
            protocol,
            tunnelId,
            licenseId,
            flagForceReplace,
            flagResilienceVersion,
            requestedPrimaryHost,
            requestedTunnelId,
            privateSshKeyHash,
            accountLicenseSecret,
            accountMachineId,
            managedConfigurationReady: managedConfigurationReady,
            controlReady: controlReady);

        var frame = new TunnelFrame
        {
            Type = TunnelFrameType.Handshake,
            SessionId = Guid.Empty,
            StreamId = Guid.NewGuid(),  // Unique StreamId for each client
            Payload = _tunnelServerPayloadWriter.WriteHandshakePayload(handshakePayload)
        };

        await controlPlaneConnection.WriteFrameAsync(frame, cancellationToken);
        ConsoleHelper.WriteLine("[CLIENT RECONNECT] Step 3: Waiting for SessionNegotiationResponse...");

        // WSS E2E supports a longer server read budget.
        LeaseDeclaringWait.Before(
            _tunnelClientOptions.AutoTunnelIdentity,
            ControlPlaneConnectionFactory.HandshakeResponseTimeout);

        var response = await ControlPlaneConnectionFactory.ReadHandshakeResponseAsync(controlPlaneConnection, cancellationToken);

        ConsoleHelper.WriteLine($"[DIAGNOSTIC] Received frame: Type={response.Type}, PayloadSize={response.Payload?.Length ?? 0} bytes", ConsoleColor.Yellow);

        ThrowIfHandshakeRejected(response);

        SessionNegotiationResponseV2? sessionNegotiationResponse = null;
        try
        {
            ConsoleHelper.WriteLine("[DIAGNOSTIC] Attempting to deserialize handshake response...", ConsoleColor.Yellow);
            sessionNegotiationResponse = _tunnelServerPayloadReader.ReadHandshakeResponse(response.Payload);
            ConsoleHelper.WriteLine("[DIAGNOSTIC] Deserialization SUCCESS!", ConsoleColor.Green);

            // V2 errors only
            if (sessionNegotiationResponse.DiscoveryErrorCode != DiscoveryErrorCode.None)
            {
                var privateSshError = AccountPrivateSshHost.HandshakeRefusal(
                    _tunnelClientOptions.AccountPrivateSsh != null,
                    sessionNegotiationResponse);
                if (privateSshError != null) throw privateSshError;
                DisplayV2Error(sessionNegotiationResponse);
                ThrowIfPermanentV2Refusal(
                    sessionNegotiationResponse,
                    "Server rejected connection: ");

                throw new InvalidOperationException($"Server rejected connection: {sessionNegotiationResponse.DiscoveryErrorMessage ?? "Unknown error"}");
            }
            
            // DESERIALIZATION DEBUG
            _eventBus?.Publish(new LogMessageReceived 
            { 
                Level = "DEBUG",
                Message = $"[DESERIALIZATION] First handshake - PublicUrl='{sessionNegotiationResponse.PublicUrl ?? "NULL"}', TunnelHost='{sessionNegotiationResponse.TunnelHost ?? "NULL"}', BootstrapEndpoint='{sessionNegotiationResponse.BootstrapEndpoint ?? "NULL"}'"
            });
        }
        catch (InvalidOperationException ex) when (ex.InnerException is JsonException)
        {
            // Deserialization failed - server likely sent error message
            if (_tunnelClientOptions.IsPrivateSsh)
            {
                throw new InvalidOperationException(
                    "Private SSH handshake response was invalid.");
            }

            var serverError = ex.Message;
            ConsoleHelper.WriteLine($"\n[ERROR] Connection rejected by server:", ConsoleColor.Red);
            ConsoleHelper.WriteLine($"{serverError}\n", ConsoleColor.Red);
            ConsoleHelper.WriteLine($"[DIAGNOSTIC] JsonException: {ex.InnerException?.Message}", ConsoleColor.Red);
            ConsoleHelper.WriteLine($"[DIAGNOSTIC] StackTrace: {ex.InnerException?.StackTrace}", ConsoleColor.Red);
            _eventBus?.Publish(new LogMessageReceived { Level = "ERROR", Message = $"Server rejected connection: {serverError}" });
            throw new InvalidOperationException($"Server rejected connection: {serverError}", ex);
        }
        catch (Exception deserEx)
        {
            ConsoleHelper.WriteLine($"\n[ERROR] Failed to deserialize handshake response:", ConsoleColor.Red);
            ConsoleHelper.WriteLine($"Exception type: {deserEx.GetType().Name}", ConsoleColor.Red);
            ConsoleHelper.WriteLine($"Message: {(_tunnelClientOptions.IsPrivateSsh ? "Private SSH handshake failed." : deserEx.Message)}", ConsoleColor.Red);
            ConsoleHelper.WriteLine($"StackTrace: {deserEx.StackTrace}", ConsoleColor.Red);
            
            throw;
        }
        
        // If server returned AvailableLicenses, perform selection and second handshake
        if (_tunnelClientOptions.AccountPrivateSsh == null && selectedLicenseId == null && sessionNegotiationResponse.AvailableLicenses != null && sessionNegotiationResponse.AvailableLicenses.Count > 0)
        {
            ConsoleHelper.WriteLine($"[CLIENT LICENSE] Phase 2: Server returned {sessionNegotiationResponse.AvailableLicenses.Count} available licenses");
            _eventBus?.Publish(new LogMessageReceived { Level = "INFO", Message = $"📋 Server returned {sessionNegotiationResponse.AvailableLicenses.Count} available licenses - selecting..." });
            
            var selectedLicense = _licenseSelector.SelectLicense(sessionNegotiationResponse.AvailableLicenses, interactive: true, _tunnelClientOptions.SuppressConsoleOutput);
            
            _eventBus?.Publish(new LogMessageReceived { Level = selectedLicense != null ? "INFO" : "ERROR", Message = selectedLicense != null ? $"License selected: {LicenseMask.Mask(selectedLicense.LicenseSecret)} ({selectedLicense.Plan})" : "No license selected - will throw exception and retry" });
            
            if (selectedLicense == null)
            {
                throw new InvalidOperationException(
                    "No available licenses found. " +
                    BusyLicenseAdvice.ForBusyLicense(
                        _tunnelClientOptions.RequestedTunnelId));
            }
            
            ConsoleHelper.WriteLine($"[CLIENT LICENSE] Selected license: {LicenseMask.Mask(selectedLicense.LicenseSecret)} ({selectedLicense.Plan}) → {selectedLicense.Endpoint}");
            ConsoleHelper.WriteLine($"[CLIENT LICENSE] Phase 3: Performing second handshake with SelectedLicenseId={LicenseMask.Mask(selectedLicense.LicenseSecret)}...");

            // The second handshake creates the pool's
            // handshake prototype after the client has already established a
            // control connection to a server-selected endpoint. Preferred and
            // restored auto-tunnel ids are single-use; allocate a fresh attempt
            // id for this actual data-plane/pool identity.
            var mergedTunnelId = PrepareAutoTunnelSlot(
                selectedLicense.LicenseSecret,
                forceReplace,
                cancellationToken);

            // Bind the chosen license secret for the rest of the session (bootstrap included).
            _bindingLicenseSecret = selectedLicense.LicenseSecret;
            licenseId = selectedLicense.LicenseSecret;

            var hardwareThumbprint2 = GetHardwareThumbprint();
            var secretToken2 = _tunnelClientOptions.SecretToken;
            var protocol2 = _tunnelClientOptions.Protocol;
            var tunnelId2 = EffectiveTunnelId;
            var licenseId2 = selectedLicense.LicenseSecret;
            var flagForceReplace2 = forceReplace;
            var flagResilienceVersion2 = (int?)2; // client-side reconnect supported
            var requestedPrimaryHost2 = _tunnelClientOptions.RequestedPrimaryHost;
            var requestedTunnelId2 = mergedTunnelId;
            var privateSshKeyHash2 = _tunnelClientOptions.PrivateSsh?.KeyHash;

            var handshakePayload2 = HandshakePayloadFactory.Create(
                hardwareThumbprint2,
                secretToken2,
                protocol2,
                tunnelId2,
                licenseId2,
                flagForceReplace2,
                flagResilienceVersion2,
                requestedPrimaryHost2,
                requestedTunnelId2,
                privateSshKeyHash2,
                managedConfigurationReady: managedConfigurationReady,
                controlReady: controlReady);

            var frame2 = new TunnelFrame
            {
                Type = TunnelFrameType.Handshake,
                SessionId = Guid.Empty,
                StreamId = Guid.NewGuid(),  // Unique StreamId for retry after license selection
                Payload = _tunnelServerPayloadWriter.WriteHandshakePayload(handshakePayload2)
            };
            
            await controlPlaneConnection.WriteFrameAsync(frame2, cancellationToken);
            
            ConsoleHelper.WriteLine($"[CLIENT LICENSE] Phase 3: Waiting for final SessionNegotiationResponse...");

            // WSS E2E supports a longer server read budget.
            LeaseDeclaringWait.Before(
                _tunnelClientOptions.AutoTunnelIdentity,
                ControlPlaneConnectionFactory.HandshakeResponseTimeout);
            
            response = await ControlPlaneConnectionFactory.ReadHandshakeResponseAsync(controlPlaneConnection, cancellationToken);

            ThrowIfHandshakeRejected(response);

            try
            {
                sessionNegotiationResponse = _tunnelServerPayloadReader.ReadHandshakeResponse(response.Payload);
                
                // V2 errors only
                if (sessionNegotiationResponse.DiscoveryErrorCode != DiscoveryErrorCode.None)
                {
                    DisplayV2Error(sessionNegotiationResponse);
                    ThrowIfPermanentV2Refusal(
                        sessionNegotiationResponse,
                        "Server rejected second handshake: ");

                    throw new InvalidOperationException($"Server rejected second handshake: {sessionNegotiationResponse.DiscoveryErrorMessage ?? "Unknown error"}");
                }
                
                // DESERIALIZATION DEBUG
                _eventBus?.Publish(new LogMessageReceived 
                { 
                    Level = "DEBUG",
                    Message = $"[DESERIALIZATION] Second handshake - PublicUrl='{sessionNegotiationResponse.PublicUrl ?? "NULL"}', TunnelHost='{sessionNegotiationResponse.TunnelHost ?? "NULL"}', BootstrapEndpoint='{sessionNegotiationResponse.BootstrapEndpoint ?? "NULL"}'"
                });
            }
            catch (InvalidOperationException ex) when (ex.InnerException is JsonException)
            {
                // Second deserialization failed
                var serverError = ex.Message;
                ConsoleHelper.WriteLine($"\n[ERROR] Second handshake rejected by server:", ConsoleColor.Red);
                ConsoleHelper.WriteLine($"{serverError}\n", ConsoleColor.Red);
                _eventBus?.Publish(new LogMessageReceived { Level = "ERROR", Message = $"Second handshake rejected: {serverError}" });
                throw new InvalidOperationException($"Server rejected second handshake: {serverError}", ex);
            }
            
            ConsoleHelper.WriteLine($"[CLIENT LICENSE] Phase 3: Second handshake successful");
        }

        // Use tunnel metadata from server response
        string? capturedHttpUrl = null;
        string? capturedTcpUrl = null;
        if (sessionNegotiationResponse.TunnelMetadata == null)
        {
            throw new InvalidOperationException("[V2 PROTOCOL] TunnelMetadata is required in V2 protocol but was not provided by server. This indicates a server misconfiguration or protocol version mismatch.");
        }

        if (_tunnelClientOptions.PrivateSsh != null &&
            sessionNegotiationResponse.NegotiatedCapabilities?.Contains(
                "private-ssh-v1", StringComparer.Ordinal) != true)
        {
            throw new ConfigurationException(
                "Server does not support private SSH; public fallback is disabled.");
        }
        if (_tunnelClientOptions.AccountPrivateSsh != null &&
            sessionNegotiationResponse.NegotiatedCapabilities?.Contains(
                "private-access-v2", StringComparer.Ordinal) != true)
        {
            throw new ConfigurationException(
                "Server does not support account SSH; public fallback is disabled.");
        }

        var metadata = sessionNegotiationResponse.TunnelMetadata;
        if (_tunnelClientOptions.AccountPrivateSsh != null &&
            (metadata.TunnelId != _tunnelClientOptions.AccountPrivateSsh.TunnelId ||
             metadata.SessionId != _tunnelClientOptions.AccountPrivateSsh.TunnelId))
        {
            throw new ConfigurationException("Private SSH service identity mismatch.");
        }

        // Client-side guard so we fail with a precise
        // diagnostic if the server's handshake response still does not
        // satisfy the PublicUrl ∈ Aliases invariant for HTTP tunnels.
        if (PublicUrlAliasMatcher.ShouldValidate(metadata.Protocol))
        {
            var result = PublicUrlAliasMatcher.Check(metadata.PublicUrl, metadata.Aliases);
            if (!result.Matched)
            {
                throw new HandshakeProtocolException(
                    result.FormatError(
                        metadata.LicenseId.ToString(),
                        metadata.SessionId.ToString()));
            }
        }

        _tunnelId = metadata.TunnelId;    // Update with server's TunnelId
        RememberAutoTunnel(metadata.TunnelId);

        // Notify the held-tunnel retry logic that the
        // server has accepted the handshake.
        HeldTunnelRetry.OnAccepted(metadata.TunnelId);

        _licenseId = metadata.LicenseId;  // Update with server's LicenseId
        var sessionId = metadata.SessionId;

        // (Re)bind the correlation snapshot to the fresh server-issued identity so
        // every request publishes the right correlation.
        _correlation.UpdateFromHandshake(metadata.TunnelId, handshakePayload.HardwareThumbprint, metadata.SessionId);

        ConsoleHelper.WriteLine($"[CLIENT RECONNECT] Step 3: Session negotiation complete. SessionId: {sessionId}");
        ConsoleHelper.WriteLine($"[CLIENT PHASE7] TunnelId: {metadata.TunnelId}");
        ConsoleHelper.WriteLine($"[CLIENT PHASE7] LicenseId: {metadata.LicenseId}");

        // Apply startup intent (regardless of online state)
        await ApplyStartupIntentAsync(
            metadata.TunnelId,
            sessionNegotiationResponse.DesiredTunnelStates,
            metadata.LicenseId,
            cancellationToken).ConfigureAwait(false);
        
        // DIAGNOSTIC: Log TunnelHost before setting PublicHost
        ConsoleHelper.WriteLine($"[CLIENT DEBUG] TunnelHost from server: '{sessionNegotiationResponse.TunnelHost}' (Protocol: {metadata.Protocol})");
        _eventBus?.Publish(new LogMessageReceived 
        { 
            Level = "DEBUG", 
            Message = $"TunnelHost='{sessionNegotiationResponse.TunnelHost}', Protocol={metadata.Protocol}" 
        });
        
        // HTTP protocol - Display PublicUrl and capture for ConnectionPool
        if (metadata.Protocol == SessionProtocol.Http)
        {
            if (!string.IsNullOrEmpty(sessionNegotiationResponse.PublicUrl))
            {
                // Use PublicUrl from server (NOT BootstrapEndpoint)
                var publicUrl = sessionNegotiationResponse.PublicUrl;
                capturedHttpUrl = publicUrl; // Store for ConnectionPool
                
                _publicHealthUrl = publicUrl;
                _healthCheckClient = new HealthCheckClient(
                    timeout: TimeSpan.FromSeconds(5),
                    logger: null);
                
                ConsoleHelper.WriteLine($"[CLIENT BUG503] Health check enabled: {_publicHealthUrl}/.well-known/xtunnel/http/health");
                
                ConsoleHelper.WriteLine($"[CLIENT PHASE7] 🌐 Public URL: {publicUrl}");
                
                _eventBus?.Publish(new PublicEndpointAssigned 
                { 
                    SessionId = sessionId,
                    PublicUrl = publicUrl,
                    Protocol = "Http",
                    TunnelId = _tunnelId
                });
                
                _eventBus?.Publish(new LogMessageReceived { Level = "INFO", Message = $"PublicEndpointAssigned: {publicUrl}" });
            }
            else
            {
                // HTTP tunnel without PublicUrl is a server error
                _eventBus?.Publish(new LogMessageReceived { Level = "ERROR", Message = "HTTP tunnel created but server did not provide PublicUrl!" });
            }
        }

        // Display Aliases if present (informational only)
        if (metadata.Aliases.Count > 0)
        {
            ConsoleHelper.WriteLine($"[CLIENT PHASE7] Aliases ({metadata.Aliases.Count}):");
            foreach (var alias in metadata.Aliases)
            {
                ConsoleHelper.WriteLine($"[CLIENT PHASE7]   - {alias.Type}: {alias.Value}");
            }
        }

        // Show actual endpoint from server response, not CLI args
        ConsoleHelper.WriteLine($"[CLIENT] Data-plane: {sessionNegotiationResponse.Transport}://{sessionNegotiationResponse.TunnelHost}:{sessionNegotiationResponse.TunnelPort}");
        ConsoleHelper.WriteLine($"[CLIENT] Token expires at (UTC): {sessionNegotiationResponse.ExpiresAtUtc:O}");

        _metrics.InitializeSession(sessionId);

        ConsoleHelper.WriteLine($"[CLIENT RECONNECT] Step 4: Creating connection pool (size={_tunnelClientOptions.PoolSize})...");

        _connectionFailedTcs = new TaskCompletionSource<bool>();

        var useTls = sessionNegotiationResponse.Transport == TransportType.Tls;

        var logLevelEnv = Environment.GetEnvironmentVariable("XTUNNEL_LOG_LEVEL") ?? "Error";
        var logLevel = Enum.TryParse<LogLevel>(logLevelEnv, ignoreCase: true, out var parsedLevel) ? parsedLevel : LogLevel.Error;

        // Use tunnel name for unique log filename (restart = new log)
        var tunnelName = ConsoleHelper.CurrentTunnel;
        var tunnelSuffix = tunnelName != null
            ? $"-{string.Concat(tunnelName.Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_'))}"
            : string.Empty;
        var logFilePath = Environment.GetEnvironmentVariable("XTUNNEL_LOG_FILE") ?? $"/tmp/xtunnel-debug{tunnelSuffix}.log";
        
        using var loggerFactory = LoggerFactory.Create(b => b.AddProvider(new FileLoggerProvider(logFilePath, new FileLoggerOptions { MinLevel = logLevel })));
        ConsoleHelper.WriteLine($"[CLIENT] 📝 File logging enabled: {logFilePath} (level={logLevel})");

        // Create MuxConnectionPool with unified IConnectionPool interface
        // Decoupled (NO primaryHostname) - single-endpoint (one ingress for all hostnames)
        // Use the hello frame heartbeat interval so ProxyEntry's client activity
        // window matches the client's actual heartbeat rate.
        await using var muxConnectionPool = new MuxConnectionPool(loggerFactory, _tunnelClientOptions.HeartbeatInterval);
        // Private SSH sessions attach with the signed route token from the
        // handshake; the token remains opaque to the client.
        muxConnectionPool.ServerAttachToken = _tunnelClientOptions.IsPrivateSsh
            ? sessionNegotiationResponse.Jwt
            : null;
        muxConnectionPool.RequirePrivateSsh = _tunnelClientOptions.PrivateSsh != null;
        muxConnectionPool.RequirePrivateAccessV2 =
            _tunnelClientOptions.AccountPrivateSsh != null;

        // Wire frame received handler for potential inbound frames
        muxConnectionPool.FrameReceived += OnFrameReceivedFromPool;
        
        // A background mux-session failure is reported through OnConnectionFailedFromPool.
        muxConnectionPool.ConnectionFailed += OnConnectionFailedFromPool;
        muxConnectionPool.StreamFrameDeliveryAsync = EnqueueStreamFrameWithBackpressureAsync;

        string? publicHost = null; // Public host for mux auth
        
        // MUX is HAProxy-backed; a ProxyEntry/ProxyExit REST bootstrap URL can
        // never be a mux connect target. Fail fast with an actionable message
        // rather than failing in the transport with an opaque DNS/resolve error.
        MuxUplinkEndpointResolver.EnsureBootstrapModeForMux(sessionNegotiationResponse.BootstrapEndpoint);

        // Use bootstrap API for ProxyEntry discovery
        ConsoleHelper.WriteLine($"[CLIENT] Connection mode: BOOTSTRAP (HAProxy-based ProxyEntry discovery)");
        ConsoleHelper.WriteLine($"[BOOTSTRAP] Calling bootstrap endpoint: {sessionNegotiationResponse.BootstrapEndpoint}");
        
        // Polly-based retry replaces hand-rolled retry loop
        var bootstrapPipeline = new ResiliencePipelineBuilder()
            .AddRetry(new RetryStrategyOptions
            {
                MaxRetryAttempts = int.MaxValue, // Infinite retries until cancellation
                Delay = TimeSpan.FromSeconds(1),
                BackoffType = DelayBackoffType.Exponential,
                MaxDelay = TimeSpan.FromSeconds(60),
                UseJitter = true,
                ShouldHandle = new PredicateBuilder()
                    .Handle<InvalidOperationException>()
                    .Handle<HttpRequestException>()
                    .Handle<TaskCanceledException>()
                    .Handle<TimeoutException>(),
                OnRetry = args =>
                {
                    LeaseDeclaringWait.Before(
                        _tunnelClientOptions.AutoTunnelIdentity,
                        args.RetryDelay);
                    var delay = args.RetryDelay.TotalSeconds;
                    var reason = args.Outcome.Exception?.Message ?? "Unknown error";
                    ConsoleHelper.WriteLine(
                        $"[BOOTSTRAP] Request failed. Retrying in {delay:F1}s (attempt #{args.AttemptNumber + 1})");
                    ConsoleHelper.WriteLine($"[BOOTSTRAP]    Reason: {reason}");
                    return ValueTask.CompletedTask;
                },
            })
            .Build();

        // Kind (DEV): own handler per bootstrap call with the shared dev-TLS rule
        // (trusts the cluster LB cert). A shared static HttpClient would fix its
        // handler at process import time, defeating the Settings-driven opt-in.
        var httpHandler = _tunnelClientOptions.InsecureSkipTlsVerification
            ? DevTlsBypass.AcceptAnyHttpHandler()
            : new HttpClientHandler();
        using var httpClient = new HttpClient(httpHandler) { Timeout = TimeSpan.FromSeconds(30) };

        var bootstrapClient = new BootstrapClient(httpClient, NullLogger<BootstrapClient>.Instance);

        var bootstrapResponse = await bootstrapPipeline.ExecuteAsync(
            async (ct) => await bootstrapClient.CallAsync(
                sessionNegotiationResponse.BootstrapEndpoint,
                metadata.TunnelId,
                licenseId ?? string.Empty,
                ct),
            cancellationToken);

        var muxEndpoint = MuxUplinkEndpointResolver.Resolve(
            bootstrapResponse.MuxTcpEndpoint);
        ConsoleHelper.WriteLine($"[BOOTSTRAP] Mux uplink endpoint: {muxEndpoint}");
        
        // Parse "host:port" from MuxTcpEndpoint (e.g., "localhost:7002" for Kind, "a.b.c.d:7002" for Kubernetes)
        var parts = muxEndpoint.Split(':');
        if (parts.Length != 2 || !int.TryParse(parts[1], out int proxyEntryPort))
        {
            throw new InvalidOperationException(
                $"[BOOTSTRAP] Invalid TCP endpoint format: {muxEndpoint}. Expected format: 'host:port'");
        }

        var proxyEntryHost = parts[0];
        var authToken = bootstrapResponse.Token;
    
        // Extract PublicHost from returned PublicUrl
        // PublicUrl may be HTTPS/TCP/UDP URL, not just HTTP.
        // Mux auth needs host authority (subdomain.domain), not full URL.
        if (!string.IsNullOrEmpty(sessionNegotiationResponse.PublicUrl))
        {
            var publicUri = new Uri(sessionNegotiationResponse.PublicUrl);
            publicHost = publicUri.Authority; // Cross-platform: host:port
            ConsoleHelper.WriteLine($"[BOOTSTRAP] Public host for auth: {publicHost}");
        }
    
        ConsoleHelper.WriteLine($"[BOOTSTRAP] ProxyEntry endpoint: {proxyEntryHost}:{proxyEntryPort}");
        ConsoleHelper.WriteLine($"[BOOTSTRAP] Token TTL: {bootstrapResponse.Ttl} seconds");

        // Capture public TCP endpoint for L4 sessions.
        // Needed to show actual public endpoint, not ClusterAddress.
        string? capturedTcpPublicEndpoint = null;
        if (!_tunnelClientOptions.IsPrivateSsh && metadata.Protocol == SessionProtocol.PlainTcp && metadata.TcpPort.HasValue)
        {
            capturedTcpPublicEndpoint = FormatPublicTcpEndpoint(bootstrapResponse, metadata);
            capturedTcpUrl = capturedTcpPublicEndpoint;
            ConsoleHelper.WriteLine($"Public URL: {capturedTcpPublicEndpoint}");
            ConsoleHelper.WriteLine($"[CLIENT BOOTSTRAP] 🔌 TCP Public Endpoint");
            ConsoleHelper.WriteLine($"[CLIENT BOOTSTRAP]   Public Host: {bootstrapResponse.PublicHost}");
            ConsoleHelper.WriteLine($"[CLIENT BOOTSTRAP]   TCP Port: {metadata.TcpPort.Value}");
            
            _eventBus?.Publish(new PublicEndpointAssigned
            {
                SessionId = sessionId,
                PublicUrl = capturedTcpPublicEndpoint,
                Protocol = "Tcp",
                TunnelId = _tunnelId
            });
            
            _eventBus?.Publish(new LogMessageReceived { Level = "INFO", Message = $"PublicEndpointAssigned (TCP): {capturedTcpPublicEndpoint}" });
        }

        // Initialize ALL connections in parallel
        ConsoleHelper.WriteLine($"[CLIENT RECONNECT] Step 4: Connecting {_tunnelClientOptions.PoolSize} connection(s) to ProxyEntry...");

        // Use TunnelMetadata for session setup
        var tunnelIdForMuxAuth = sessionNegotiationResponse.TunnelMetadata?.TunnelId ?? Guid.Empty;
        var protocolForMuxAuth = sessionNegotiationResponse.TunnelMetadata?.Protocol ?? SessionProtocol.Http;
        var hardwareThumbprintForMuxAuth = Tunnel.ClientCore.Infrastructure.HardwareThumbprintProvider.GetThumbprint();
        var tcpPortForMuxAuth = sessionNegotiationResponse.TunnelMetadata?.TcpPort; // TCP only

        // Prefer the IP allow list supplied by the server; fall back to the
        // locally configured one when the server sent none.
        var metadataIpAllowCidrs = sessionNegotiationResponse.TunnelMetadata?.IpAllowCidrs;
        IReadOnlyList<string>? ipAllowCidrs =
            metadataIpAllowCidrs != null && metadataIpAllowCidrs.Count > 0
                ? metadataIpAllowCidrs
                : _tunnelClientOptions.IpAllowCidrs;

        // WSS:443 MUX data-plane rescue. Only relays advertising a WSS
        // uplink carry this door; every other instance leaves the endpoint null
        // and the client behaves exactly as before.
        muxConnectionPool.WssRescueUrl = WssRescueUrlBuilder.DataUrl(
            bootstrapResponse.WssUplinkEndpoint);
        muxConnectionPool.WssInsecureSkipTlsVerify =
            _tunnelClientOptions.InsecureSkipTlsVerification;

        // Same dev-TLS bypass for the QUIC uplink (LB serves the Kind self-signed cert).
        muxConnectionPool.InsecureSkipTlsVerify =
            _tunnelClientOptions.InsecureSkipTlsVerification;

        if (muxConnectionPool.WssRescueUrl != null)
        {
            ConsoleHelper.WriteLine($"[CLIENT] WSS:443 data-plane rescue armed → {muxConnectionPool.WssRescueUrl}");
        }
        else
        {
            // The direct uplink stays available even on instances without the
            // rescue door.
            ConsoleHelper.WriteLine($"[CLIENT] WSS:443 data-plane rescue NOT armed - ProxyEntry did not announce WssUplinkEndpoint (this instance has no rescue door). The direct uplink is not affected.");
        }
        if (_tunnelClientOptions.IsPrivateSsh && muxConnectionPool.WssRescueUrl == null)
        {
            throw new ConfigurationException(
                "Private SSH requires this relay to announce a WSS endpoint.");
        }

        // ConnectAllAsync is bounded by the direct uplink
        // budget plus the WSS rescue budget plus one heartbeat interval.
        LeaseDeclaringWait.Before(
            _tunnelClientOptions.AutoTunnelIdentity,
            muxConnectionPool.UplinkConnectTimeout
            + WebSocketTransportConnector.ConnectTimeout
            + _tunnelClientOptions.HeartbeatInterval);

        bool connectionSuccess = await muxConnectionPool.ConnectAllAsync(
            proxyEntryHost, 
            proxyEntryPort, 
            useTls, 
            sessionId,
            authToken,
            publicHost,
            tunnelIdForMuxAuth,
            protocolForMuxAuth,
            hardwareThumbprintForMuxAuth,
            tcpPortForMuxAuth,
            ipAllowCidrs,
            cancellationToken);

        if (!connectionSuccess)
        {
            throw new IOException("Failed to connect all connections in pool");
        }

        ConsoleHelper.WriteLine($"[CLIENT RECONNECT] Step 4: All {_tunnelClientOptions.PoolSize} connection(s) connected to ProxyEntry");

        // Start all loops for all connections (heartbeat + reader)
        ConsoleHelper.WriteLine($"[CLIENT RECONNECT] Step 5: Starting background loops for all connections...");
        await muxConnectionPool.StartAllLoopsAsync(cancellationToken);
        _authenticatedSessionId = sessionId;
        _authenticatedProtocol = metadata.Protocol;
        _managedUplinksReady = true;
        ConsoleHelper.WriteLine($"[CLIENT RECONNECT] Step 5: All background loops started");
        ConsoleHelper.WriteLine($"[CLIENT] Full reconnect sequence complete. Client ready.");

        // The handshake + full pool establishment succeeded. Remember the
        // license key only now, after every server validation has passed.
        RememberLicenseKey();

        // Transition to Connected state after successful tunnel creation
        if (_stateMachine != null)
        {
            _stateMachine.TransitionTo(TunnelState.Connected);
            // Set session mode based on protocol
            var sessionMode = handshakePayload.Protocol == SessionProtocol.Http
                ? SessionMode.Http 
                : SessionMode.Tcp;
            _stateMachine.SetSessionMode(sessionMode, $"{handshakePayload.Protocol} tunnel started");
            ConsoleHelper.WriteLine($"[CLIENT] State: Connected ({handshakePayload.Protocol})");
        }

        // Emit public URL for machine parsing (GUI / headless consumers).
        if (!string.IsNullOrEmpty(capturedHttpUrl))
        {
            ConsoleHelper.WriteStdout($"XTUNNEL_PUBLIC_URL={capturedHttpUrl}");
            ConsoleHelper.WriteStdout($"XTUNNEL_SESSION_ID={sessionNegotiationResponse.TunnelMetadata?.SessionId}");
        }
        else if (!string.IsNullOrEmpty(capturedTcpUrl))
        {
            ConsoleHelper.WriteStdout($"XTUNNEL_PUBLIC_URL={capturedTcpUrl}");
            ConsoleHelper.WriteStdout($"XTUNNEL_SESSION_ID={sessionNegotiationResponse.TunnelMetadata?.SessionId}");
        }

        if (_tunnelClientOptions.PrivateSsh is PrivateSshHost privateSshHost)
        {
            // The tunnel is already up on the relay at this point;
            // an unwritable access file must be an attributable startup error.
            try
            {
                privateSshHost.Save(
                muxConnectionPool.WssRescueUrl,
                metadata.TunnelId);
            }
            catch (Exception ex) when (
                ex is IOException or UnauthorizedAccessException)
            {
                throw new ConfigurationException(
                    "Cannot write the private SSH access file. Choose a " +
                    "writable --access-file location.", ex);
            }
            // The private service deliberately has no public URL: expose its
            // typed route identity without logging the bearer access file.
            var routeIdentity = $"ssh-private://{metadata.TunnelId:D}";
            _eventBus?.Publish(new PublicEndpointAssigned
            {
                SessionId = sessionNegotiationResponse.TunnelMetadata?.SessionId ?? Guid.Empty,
                PublicUrl = routeIdentity,
                Protocol = "SshPrivate",
                TunnelId = _tunnelId,
                PrivateSshAccessFile = privateSshHost.AccessFilePath,
            });
            ConsoleHelper.WriteLine($"Private SSH ready. Access file: {privateSshHost.AccessFilePath}");
            ConsoleHelper.WriteLine(
                $"Connect: xtunnel ssh --connect \"{privateSshHost.AccessFilePath}\" --user <user>");
            // Machine-readable stdout line for in-process consumers.
            ConsoleHelper.WriteStdout(
                $"XTUNNEL_SSH_ACCESS_FILE={privateSshHost.AccessFilePath}");
        }

        if (_tunnelClientOptions.AccountPrivateSsh is AccountPrivateSshHost accountHost)
        {
            var routeIdentity = $"ssh-private://{metadata.TunnelId:D}";
            _eventBus?.Publish(new PublicEndpointAssigned
            {
                SessionId = sessionNegotiationResponse.TunnelMetadata?.SessionId ?? Guid.Empty,
                PublicUrl = routeIdentity,
                Protocol = "SshPrivate",
                TunnelId = _tunnelId
            });
            ConsoleHelper.WriteLine($"Private SSH ready: {accountHost.Name}");
            ConsoleHelper.WriteLine($"Connect: xtunnel ssh <user>@{accountHost.Name}");
        }

        // Start service backend workers BEFORE starting frame loop
        // This ensures _backendWorkers array is populated before ProcessFramesLoopAsync
        // checks if it's empty
        StartBackendWorkers(cancellationToken);

        // createStreamHandler in ProcessFramesLoopAsync handles all stream types;
        // tcpHandler is only created for TCP sessions.
        TcpStreamHandler? tcpHandler = null;
        
        // Detect TCP mode from the requested protocol BEFORE creating any handlers
        if (handshakePayload.Protocol == SessionProtocol.PlainTcp)
        {
            // Create TcpStreamHandler for TCP streams using connection pool
            tcpHandler = new TcpStreamHandler(
                backendHost: _tunnelClientOptions.BackendHost,
                backendPort: _tunnelClientOptions.BackendPort,
                connectionPool: muxConnectionPool, // Use connectionPool not tcpReverseProxyService
                sessionId: sessionId,
                metrics: _metrics,
                eventBus: _eventBus!,
                correlation: _correlation,
                maxConcurrentConnections: _tunnelClientOptions.MaxConcurrentTcpConnections);

            ConsoleHelper.WriteLine($"[CLIENT] TCP mode enabled: backend={_tunnelClientOptions.BackendHost}:{_tunnelClientOptions.BackendPort}");
        }
        
        // Start frame processing loop and health check loop
        var framesLoopTask = ProcessFramesLoopAsync(
            muxConnectionPool,
            sessionId, 
            new ReverseProxyService(_tunnelClientOptions.BackendHost, _tunnelClientOptions.BackendPort),
            tcpHandler, 
            cancellationToken);  // Use connectionPool for all stream handling
        var healthCheckTask = HealthCheckLoopAsync(cancellationToken);
        // A managed run learns that this session forwards (published once per client).
        PublishManagedForwardingReady(framesLoopTask, tcpHandler, sessionId, cancellationToken);
        
        // === Degraded Client Behaviour ===
        // Create DegradedHealthCoordinator to manage Connected ↔ Degraded transitions
        DegradedHealthCoordinator? degradedCoordinator = _stateMachine != null
            ? new DegradedHealthCoordinator(_stateMachine)
            : null;

        // Start monitoring pool health in background
        PoolHealthMonitor? poolMonitor = null;
        if (degradedCoordinator != null)
        {
            poolMonitor = new PoolHealthMonitor(muxConnectionPool, degradedCoordinator);
            poolMonitor.Start();
        }

        // Create stall detector to track ACK timeouts
        using RequestStallDetector? stallDetector = (_eventBus != null && degradedCoordinator != null)
            ? new RequestStallDetector(_eventBus, degradedCoordinator)
            : null;

        // Probe the public health URL and publish DataPlaneSessionStale when it fails.
        DataPlaneHealthProbe? dataPlaneProbe = null;
        CancellationTokenSource? dataPlaneProbeCts = null;
        Task dataPlaneProbeTask = Task.CompletedTask;
        IDisposable? dataPlaneStaleSub = null;
        if (!string.IsNullOrEmpty(_publicHealthUrl) && _eventBus != null && degradedCoordinator != null)
        {
            dataPlaneProbe = new DataPlaneHealthProbe(
                _publicHealthUrl,
                _eventBus,
                degradedCoordinator);
            dataPlaneProbeCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            dataPlaneProbeTask = dataPlaneProbe.RunAsync(dataPlaneProbeCts.Token);

            // A stale data plane forgets the tunnel id and fails the connection so
            // the reconnect path performs a fresh attach.
            dataPlaneStaleSub = _eventBus.Subscribe<DataPlaneSessionStale>(evt =>
            {
                _tunnelId = null;
                _connectionFailedTcs?.TrySetException(new ServerException(evt.Reason));
                return Task.CompletedTask;
            });
        }

        _wakeWatchedPool = muxConnectionPool;
        if (_wakeSignal != null)
        {
            _wakeSignal.OnWakeUp += OnSystemWakeUp;
        }

        // Open one control-plane monitor for the lifetime of this session.
        var serverContactBeaconCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        Task serverContactBeaconTask = _eventBus != null
            ? PublishServerContactBeaconAsync(muxConnectionPool, serverContactBeaconCts.Token)
            : Task.CompletedTask;

        try
        {
            // WORKAROUND: Don't wait for healthCheckTask early completion
            // TCP clients may connect/disconnect quickly, causing healthCheckTask to complete early
            // This incorrectly shuts down the entire tunnel when clients disconnect
            // Instead, only wait for critical tasks: frame processing and connection failure
            
            // Wait for any critical task: frame loop, HTTP health check, or connection failure.
            var criticalTasks = new[] { framesLoopTask, healthCheckTask, _connectionFailedTcs.Task };
            var completedTask = await Task.WhenAny(criticalTasks);
            
            // If health check completed (TCP only, old logic), just log and wait for frame loop
            if (completedTask == healthCheckTask && !_connectionFailedTcs.Task.IsCompleted)
            {
                ConsoleHelper.WriteLine($"[CLIENT] HealthCheck loop completed early (TCP mode), continuing...");
                await Task.WhenAny(framesLoopTask, _connectionFailedTcs.Task);
            }
            
            // If connection failed signal triggered, propagate for reconnect
            if (_connectionFailedTcs.Task.IsCompleted)
            {
                await _connectionFailedTcs.Task; // Propagate connection failure for reconnect
            }
        }
        finally
        {
            if (_wakeSignal != null)
            {
                _wakeSignal.OnWakeUp -= OnSystemWakeUp;
            }
            _wakeWatchedPool = null;
            _managedUplinksReady = false;
            // Ends this session's frame loop; frames still queued are drained first.
            _frameQueue.Writer.TryComplete();
            
            // Cancel control-plane beacon before proceeding data-plane teardown.
            await serverContactBeaconCts.CancelAsync();
            try { await serverContactBeaconTask; } catch (OperationCanceledException) { }
            serverContactBeaconCts.Dispose();
            dataPlaneStaleSub?.Dispose();

            // Cancel data-plane probe first, then await it with a
            // CancellationException-only suppress.
            if (dataPlaneProbeCts != null)
            {
                await dataPlaneProbeCts.CancelAsync();
                try { await dataPlaneProbeTask; } catch (OperationCanceledException) { }
                dataPlaneProbeCts.Dispose();
            }

            if (dataPlaneProbe != null)
            {
                await dataPlaneProbe.DisposeAsync();
            }

            // Dispose degraded-behaviour components
            if (poolMonitor != null)
            {
                await poolMonitor.DisposeAsync();
            }

            // Complete the channel to signal backend workers to stop (if they're reading from it)
            _backendQueue.Writer.Complete();

            // Wait for backend workers to complete with shorter timeout (10s)
            ConsoleHelper.WriteLine("[CLIENT] Waiting for backend workers to complete...");
            try
            {
                await Task.WhenAll(_backendWorkers).WaitAsync(TimeSpan.FromSeconds(10));
                ConsoleHelper.WriteLine("[CLIENT] All backend workers completed successfully");
            }
            catch (TimeoutException)
            {
                ConsoleHelper.WriteLine($"[CLIENT] Backend workers shutdown timeout (10s) - {_backendWorkers.Count(t => !t.IsCompleted)}/{_backendWorkers.Length} still running");
            }
        }
    }

    public async Task RunAsync(CancellationToken externalToken = default)
    {
        _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(externalToken);
        var ct = _cancellationTokenSource.Token;

        await OuterReconnectLoopAsync(ct);
    }

    /// <summary>
    /// Runs sessions until the token is cancelled or one fails for good: each attempt is a full
    /// StartAsync (handshake, bootstrap, uplink), retried with back-off as the default policy
    /// says. Stop cancels the running session and ends the loop with it.
    /// </summary>
    private Task OuterReconnectLoopAsync(CancellationToken ct)
    {
        var run = _cancellationTokenSource!;
        return ReconnectLoop.RunAsync(
            async token =>
            {
                try
                {
                    await StartAsync(token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!ReferenceEquals(_cancellationTokenSource, run)
                                                         && _cancellationTokenSource?.IsCancellationRequested == true)
                {
                    // Stop() cancelled this session's source, not the run's.
                    run.Cancel();
                    throw;
                }
            },
            _wakeSignal,
            DefaultRetryPolicy.ShouldRetry,
            null,
            _tunnelClientOptions.AutoTunnelIdentity,
            ct);
    }
}
