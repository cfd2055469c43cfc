/*
 * Kinds of state change reported for a host tunnel in the wizard.
 */
namespace Tunnel.ClientApp.Wizard;

internal enum HostTunnelTransitionKind { Started, Stopped, Failed, Restarted, Refused }
