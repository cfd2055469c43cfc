/*
 * Terminal UI renderer contract with separate start, stop and render calls.
 */
namespace Tunnel.ClientApp.Rendering;

public interface ITunnelTuiRenderer
{
    void Start();
    void Stop();
    void Render();
}
