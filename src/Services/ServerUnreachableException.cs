/*
 * An exception that carries only a message.
 */
namespace SolnoMex.Services;

public sealed class ServerUnreachableException : Exception
{
    public ServerUnreachableException(string message)
        : base(message)
    {
    }
}
