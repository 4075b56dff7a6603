/*
 * Holds runtime directories; imported engineer packages go into the package directory.
 */
namespace Forge.Desktop;

public sealed record ForgeRuntimePaths(string EngineerPackageDirectory, string AssetDirectory);
