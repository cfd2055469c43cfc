/*
 * Tracks one proven configuration revision as its serialized JSON bytes, together with the tunnel
 * identities accepted under it. Register admits a tunnel only when the supplied snapshot matches
 * the held revision and bytes exactly. Matches repeats that check for later reads. Committed moves
 * everything to the next revision only when a commit changed nothing but the backend, TCP port and
 * connection limit of one target tunnel. All three methods swap the whole State record under one
 * lock, so readers never see a half-updated revision.
 */
namespace Tunnel.ClientCore.Configuration.Managed;

using System.Text.Json;
using Tunnel.ClientCore.Store;

internal sealed class ManagedConfigurationGeneration
{
    /// <summary>
    /// Guards every read and replacement of _state; State itself is never mutated in place.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Runs inside the lock after the next state is built but before it replaces the current one.
    /// </summary>
    private readonly Action? _beforePublish;
    private State _state;

    internal ManagedConfigurationGeneration(TunnelConfigurationSnapshot initial, Action? beforePublish = null)
    {
        if (!initial.NativeIdentity) throw new InvalidOperationException("Native generation required.");
        _state = new State(
            initial.Revision,
            Bytes(initial.RawSet ?? initial.Set),
            new ());
        _beforePublish = beforePublish;
    }

    /// <summary>
    /// Equality here means identical System.Text.Json output, so two values match only if they
    /// serialize to the same bytes.
    /// </summary>
    private static byte[] Bytes<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value);
    private static bool Equal<T>(T a, T b) => Bytes(a).AsSpan().SequenceEqual(Bytes(b));

    internal void Register(Guid id, string name, string origin, TunnelConfigurationSnapshot current)
    {
        lock (_gate)
        {
            // The id and name pair must match exactly one tunnel; a duplicate or missing entry
            // rejects, as does any drift from the held revision or bytes.
            if (!current.NativeIdentity || current.Revision != origin ||
                current.Revision != _state.Revision ||
                !Bytes(current.RawSet ?? current.Set).AsSpan().SequenceEqual(_state.Raw) ||
                current.Set.Tunnels.Count(x => x.TunnelId == id && x.Name == name) != 1)
                throw new InvalidOperationException("Unproven managed generation.");
            // Copies the dictionary on write. Registering the same key again just overwrites it
            // with the same origin.
            var accepted = new Dictionary<Key, string>(_state.Accepted)
            {
                [new Key(id, name, origin)] = origin
            };
            _state = _state with { Accepted = accepted };
        }
    }

    internal bool Matches(Guid id, string name, string origin, TunnelConfigurationSnapshot current)
    {
        lock (_gate)
        {
            // Key.Origin keeps the launch revision while the stored value follows commits. For
            // example, Key(A,"web","r1") still matches after r1→r2, because its value became "r2".
            return current.NativeIdentity && current.Revision == _state.Revision &&
                _state.Accepted.TryGetValue(new Key(id, name, origin), out var value) &&
                value == current.Revision &&
                Bytes(current.RawSet ?? current.Set).AsSpan().SequenceEqual(_state.Raw);
        }
    }

    internal void Committed(
        TunnelConfigurationSnapshot before,
        TunnelConfigurationSnapshot after,
        Guid target
    )
    {
        lock (_gate)
        {
            var oldSet = before.RawSet ?? before.Set;
            var newSet = after.RawSet ?? after.Set;
            // An inapplicable commit returns without touching state, so Matches fails for every
            // tunnel once the store moves past the held revision.
            if (!before.NativeIdentity || !after.NativeIdentity ||
                before.Revision != _state.Revision ||
                before.Revision == after.Revision ||
                !Bytes(oldSet).AsSpan().SequenceEqual(_state.Raw)) return;
            // SingleOrDefault throws when two tunnels share the target id; the exception leaves
            // state unchanged.
            var oldTarget = oldSet.Tunnels.SingleOrDefault(x => x.TunnelId == target);
            var newTarget = newSet.Tunnels.SingleOrDefault(x => x.TunnelId == target);
            // The first check copies the three editable fields from new to old, so equality proves
            // nothing else on the target changed. The second swaps the target into the old set,
            // proving no other tunnel or set field changed.
            if (oldTarget is null || newTarget is null ||
                !Equal(
                    oldTarget with
                    {
                        Backend = newTarget.Backend,
                        TcpPort = newTarget.TcpPort,
                        MaxConcurrentTcpConnections = newTarget.MaxConcurrentTcpConnections
                    },
                    newTarget) ||
                !Equal(
                    oldSet with
                    {
                        Tunnels = oldSet.Tunnels.Select(x => x == oldTarget ? newTarget : x).ToArray()
                    }, newSet)) return;
            // Drops the target's own entries and any entry not current at before.Revision. Every
            // survivor is advanced to after.Revision.
            Dictionary<Key, string> next = new();
            foreach (var pair in _state.Accepted)
                if (pair.Key.Id != target && pair.Value == before.Revision)
                    next.Add(pair.Key, after.Revision);
            var state = new State(
                after.Revision,
                Bytes(newSet),
                next);
            _beforePublish?.Invoke();
            _state = state;
        }
    }

    private sealed record Key(Guid Id, string Name, string Origin);
    private sealed record State(
        string Revision,
        byte[] Raw,
        Dictionary<Key, string> Accepted);
}
