/*
 * Queued message that asks the log view to overwrite its current last line with the Entry text.
 */
namespace JalreTor.Log
{
    public class UpdateLogEntryCommand
    {
        public string Entry { get; set; }
    }
}
