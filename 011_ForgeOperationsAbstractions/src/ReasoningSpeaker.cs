/*
 * Lists who produced a reasoning entry, and Engineer is an alias equal to EngineerAi.
 */
namespace Forge.Operations.Abstractions
{
    public enum ReasoningSpeaker
    {
        EngineeringDirector = 0,
        EngineerAi = 1,
        System = 2,
        VerifiedSpark = 3,
        Engineer = EngineerAi
    }
}
