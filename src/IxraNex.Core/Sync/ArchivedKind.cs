/*
 * Classifies an archived item as a note, an event or invalid.
 */
namespace IxraNex.Core.Sync;

public enum ArchivedKind
{
    Note,
    Event,
    Invalid,
}
