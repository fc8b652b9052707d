/*
 * Three connection states, in declaration order: connecting, online and offline.
 */
namespace NorvoRio.Remote.Client;

public enum AgentStatus
{
    Connecting,
    Online,
    Offline
}
