/*
 * Pairs a conflicting entity's id with the identifier of the entity it matched; both values are
 * set only in the constructor.
 */
namespace JalreTor.DatabaseRepair.ScriptActions
{
  public class UXEntityKeyFixRule
  {
    public int ConflictingEntityId { get; private set; }
    public UXEntityIdentifier MatchingEntity { get; private set; }

    public UXEntityKeyFixRule(int conflictingEntityId, UXEntityIdentifier matchingEntity)
    {
      ConflictingEntityId = conflictingEntityId;
      MatchingEntity = matchingEntity;
    }
  }
}
