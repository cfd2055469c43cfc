/*
 * Holds the ID of the run the current asynchronous flow is executing for, in an AsyncLocal; Enter
 * sets it and returns a scope whose Dispose restores the previous ID, so nested scopes unwind in
 * order.
 */
namespace Tunnel.ClientCore.Supervision;

public static class TunnelWorkExecution
{
    public static Guid? CurrentRunId => Run.Value;

    internal static IDisposable Enter(Guid runId)
    {
        if (runId == Guid.Empty)
        {
            throw new ArgumentException("Run identity is required.", nameof(runId));
        }
        var previous = Run.Value;
        Run.Value = runId;
        return new Scope(previous);
    }

    private static readonly AsyncLocal<Guid?> Run = new();

    private sealed class Scope(Guid? previous) : IDisposable
    {
        public void Dispose() => Run.Value = previous;
    }
}
