/*
 * Queued marker that carries no data and asks the log view to empty itself.
 */
namespace JalreTor.Log
{
    public class ClearLogCommand
    {
    }
}
