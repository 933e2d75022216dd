namespace Jaltatec.Core.Models;

/// <summary>
/// Values run from 0 in declaration order, so inserting a member shifts every later value.
/// </summary>
public enum MediaCommand
{
    Play,
    Pause,
    PlayPause,
    Next,
    Previous,
}
