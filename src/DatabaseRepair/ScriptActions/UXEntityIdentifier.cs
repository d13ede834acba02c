/*
 * Identifies an entity by id, key and display name. Another identifier conflicts with it when
 * either its key or its display name matches, ignoring case.
 */
using System;

namespace JalreTor.DatabaseRepair.ScriptActions
{
  public class UXEntityIdentifier
  {
    public int EntityId { get; private set; }
    public string Key { get; private set; }
    public string DisplayName { get; private set; }

    public UXEntityIdentifier(int entityId, string key, string displayName)
    {
      EntityId = entityId;
      Key = key;
      DisplayName = displayName;
    }

    public bool IsConflicting(UXEntityIdentifier identifier)
    {
      return ConflictsUXKey(identifier.Key) || ConflictsUXDisplayName(identifier.DisplayName);
    }

    private bool ConflictsUXKey(string key)
    {
      return Key.Equals(key, StringComparison.OrdinalIgnoreCase);
    }

    private bool ConflictsUXDisplayName(string displayName)
    {
      // Two null display names do not count as a conflict, and a null never matches a non-null
      // name.
      if (displayName == null && DisplayName == null) return false;
      return string.Equals(DisplayName, displayName, StringComparison.OrdinalIgnoreCase);
    }
  }

}
