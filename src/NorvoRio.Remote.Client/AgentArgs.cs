/*
 * Turns the command-line array into AgentOptions in one left-to-right pass. Flags that take a
 * value read the next element, and --profile writes StorageScope.UserFolderName as soon as it is
 * seen, even if a later argument is rejected. The server URL and the scope are checked only after
 * the loop. Every rejection is an ArgumentException whose message is meant for the user, and Usage
 * holds the matching help text.
 */
namespace NorvoRio.Remote.Client;

/// <summary>Opsionet e agjentit nga rreshti i komandës.</summary>
public static class AgentArgs
{
    public const string Usage = "Përdorimi: NorvoRio.Remote --server URL [--scope user|machine] [--profile EMRI] [--name EMRI]"
        + " [--relay-tls on|off] [--no-direct] [--no-support]";

    /// <summary>Hedh <see cref="ArgumentException"/> për argumente të gabuara.</summary>
    public static AgentOptions Parse(string[] args)
    {
        // Defaults apply when a flag is absent. A missing --server stays null and is rejected
        // after the loop.
        string? server = null, name = null, scope = "user";
        bool relayTls = true, direct = true, support = true;
        for (var i = 0; i < args.Length; i++)
        {
            string Value() => ++i < args.Length ? args[i] : throw new ArgumentException($"Mungon vlera për {args[i - 1]}.");
            // A repeated flag overwrites the earlier one, so the last value wins.
            switch (args[i])
            {
                case "--server": server = Value(); break;
                case "--scope": scope = Value(); break;
                case "--profile": StorageScope.UserFolderName = Value(); break;
                case "--name": name = Value(); break;
                case "--relay-tls":
                    // Only the exact lowercase strings "on" and "off" are accepted.
                    relayTls = Value() switch
                    {
                        "on" => true,
                        "off" => false,
                        var v => throw new ArgumentException($"--relay-tls pranon on ose off, jo «{v}»."),
                    };
                    break;
                case "--no-direct": direct = false; break;
                case "--no-support": support = false; break;
                // A value given without its flag also lands here.
                default: throw new ArgumentException($"Argument i panjohur: {args[i]}");
            }
        }
        // A null server, meaning the flag was absent, also fails TryCreate.
        if (!Uri.TryCreate(server, UriKind.Absolute, out _)) throw new ArgumentException("Mungon --server URL ose s'është adresë e plotë.");
        return new AgentOptions
        {
            ServerUrl = server!,
            Storage = scope switch
            {
                "user" => StorageScope.User,
                "machine" => StorageScope.Machine,
                _ => throw new ArgumentException($"--scope pranon user ose machine, jo «{scope}»."),
            },
            RelayTls = relayTls,
            AllowDirect = direct,
            SupportEnabled = support,
            DeviceName = name ?? Environment.MachineName,
        };
    }
}
