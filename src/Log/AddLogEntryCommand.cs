/*
 * Queued message that asks the log view to append its Entry text as a new line.
 */
namespace JalreTor.Log
{
    public class AddLogEntryCommand
    {
        public string Entry { get; set; }
    }
}
