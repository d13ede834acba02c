/*
 * Units of time listed from millisecond up to day, in ascending order of size.
 */
namespace JalreTor.Infrastructure
{
  public enum TimeComponent
  {
    Millisecond,
    Second,
    Minute,
    Hour,
    Day,
  }
}
