using System.Collections.Generic;
using System.Linq;
using JalreTor.Infrastructure;

namespace JalreTor.DatabaseRepair.ScriptActions
{
  /// <summary>
  /// The columns of an activity that ActivityUpdatedDate is built from.
  /// </summary>
  public class SimpleActivity
  {
    private readonly int _timelineId;
    private readonly int _startLocalDate;
    private readonly int _endLocalDate;

    public int UpdatedTimestamp { get; private set; }

    /// <summary>
    /// One (TimelineId, day) pair for each day from the start date through the end date.
    /// </summary>
    public IEnumerable<KeyValuePair<int, int>> Keys
    {
      get { return _startLocalDate.Through(_endLocalDate).Select(day => new KeyValuePair<int, int>(_timelineId, day)); }
    }

    public SimpleActivity(object timelineId, object startLocalDate, object endLocalDate, object updatedTimestamp)
    {
      _timelineId = timelineId.AsInt32();
      _startLocalDate = startLocalDate.AsInt32();
      _endLocalDate = endLocalDate.AsInt32();
      UpdatedTimestamp = updatedTimestamp.AsInt32();
    }
  }
}
