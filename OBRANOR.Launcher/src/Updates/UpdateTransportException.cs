/*
 * Update transport failure type; deriving from IOException lets catch (IOException) handlers also
 * receive it.
 */
namespace OBRANOR.Launcher.Updates;

public sealed class UpdateTransportException : IOException
{
    public UpdateTransportException(string message)
        : base(message)
    {
    }

    public UpdateTransportException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
