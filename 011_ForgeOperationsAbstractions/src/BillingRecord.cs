namespace Forge.Operations.Abstractions;

/// <summary>
/// Rate snapshots sit last with defaults of 0 because optional parameters must follow required
/// ones, so a 0 can mean the rate was never captured.
/// </summary>
public sealed record BillingRecord(
    Guid BillingRecordId,
    Guid OrganizationId,
    Guid SessionId,
    Guid EngineerId,
    Guid? CustomerId,
    Guid? ProjectId,
    ProjectBillingModel BillingModel,
    int DurationMinutes,
    int AiInputTokens,
    int AiOutputTokens,
    decimal AiCost,
    decimal HumanLaborCost,
    decimal EngineeringCost,
    decimal BillableAmount,
    string Currency,
    DateTimeOffset CreatedAt,
    // Optional rate snapshots for auditing billability math.
    // Default 0 so callers that omit them stay valid.
    decimal HumanCostRateSnapshot = 0m,
    decimal CustomerChargeRateSnapshot = 0m,
    decimal HumanCustomerCharge = 0m);
