namespace Tunnel.ClientCore.Configuration;

/// <summary>
/// Applies remote <c>configure</c> commands to a managed tunnel and answers receipts for them.
/// </summary>
public interface IManagedConfigurationController
{
    /// <summary>Applies the command once, sending its receipt through <paramref name="reply"/>.</summary>
    Task<ManagedConfigurationReceipt> DispatchAsync(
        RemoteConfigurationCommand command,
        ManagedConfigurationBinding binding,
        Func<ManagedConfigurationReceipt, CancellationToken, Task> reply,
        CancellationToken cancellationToken);

    /// <summary>The recorded outcome of an earlier command.</summary>
    ManagedConfigurationReceipt ReadReceipt(Guid originalCommandId, ManagedConfigurationBinding binding);

    /// <inheritdoc cref="IManagedConfigurationSource.ReadProjection"/>
    ManagedConfigurationProjection? ReadProjection();
}
