/*
 * Lists the lifecycle states of a module, and Draft is an alias equal to Planned.
 */
namespace Forge.Operations.Abstractions
{
    public enum ModuleLifecycleStatus
    {
        Planned = 0,
        Active = 1,
        Paused = 2,
        Retired = 3,
        Draft = Planned
    }
}
