namespace Forge.Presence.Abstractions;

/// <summary>
/// High-level activity inferred from ephemeral device inputs. Granular — never click coordinates or content.
/// </summary>
public enum EngineerActivity
{
    /// <summary>
    /// Zero is the default, so an unset activity reads as Unknown.
    /// </summary>
    Unknown = 0,
    Idle = 1,
    Typing = 2,
    Reviewing = 3,
    Coding = 4,
    Waiting = 5,
    Active = 6,
    NeedsCoffee = 7,
    InMeeting = 8,
    Offline = 9,
    Unavailable = Offline,
}
