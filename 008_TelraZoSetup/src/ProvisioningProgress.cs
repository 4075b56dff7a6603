namespace TelraZo.Setup;

/// <summary>
/// Announces how far provisioning has travelled, both as a fraction for the progress-bar and as short
/// words for the line beneath it.
/// </summary>
/// <param name="Percent">
/// A value between zero and one hundred indicating how much of the run has been carried out.
/// </param>
/// <param name="Message">Brief, user-facing words describing the current step.</param>
public sealed record ProvisioningProgress(double Percent, string Message);
