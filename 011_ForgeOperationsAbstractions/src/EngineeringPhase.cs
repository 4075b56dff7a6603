namespace Forge.Operations.Abstractions;

/// <summary>Phase of engineering work that one executed operation belongs to, in lifecycle order.</summary>
public enum EngineeringPhase { Discovery, Analysis, Implementation, Build, Testing, Validation, Deployment, Completion }

/// <summary>What an executed operation contributes: new evidence, a check of earlier evidence, a recovery, or optional work.</summary>
public enum OperationClassification { NewEvidence, Verification, Recovery, Optional }
