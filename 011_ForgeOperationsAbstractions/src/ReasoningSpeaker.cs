namespace Forge.Operations.Abstractions
{
    /// <summary>
    /// EngineeringDirector is zero, so an unset speaker defaults to it.
    /// </summary>
    public enum ReasoningSpeaker
    {
        EngineeringDirector = 0,
        Engineer = 1,
        System = 2
    }
}
