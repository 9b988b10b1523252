/*
 * Exception that carries only a message, with no inner exception or extra data.
 */
namespace GdSystemMonitor.Service.Helpers;

public class ProcessCreationException : Exception
{
    public ProcessCreationException(string msg) : base(msg) { }
}
