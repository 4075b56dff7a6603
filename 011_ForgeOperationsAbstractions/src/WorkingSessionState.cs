namespace Forge.Operations.Abstractions
{
    /// <summary>
    /// Inactive is zero, so a new session defaults to it.
    /// </summary>
    public enum WorkingSessionState
    {
        Inactive = 0,
        Thinking = 1,
        Planning = 2,
        Implementing = 3,
        Coding = 4,
        Reviewing = 5,
        Waiting = 6,
        Testing = 7,
        Deploying = 8,
        Completed = 9,
        Active = 10,
        Offline = 11,
        NoMission = Inactive,
        SessionEnded = Completed
    }
}
