/*
 * Lists project billing models; the zero default is Internal rather than Unspecified, and two
 * aliases reuse values.
 */
namespace Forge.Operations.Abstractions
{
    public enum ProjectBillingModel
    {
        Internal = 0,
        TimeAndMaterials = 1,
        FixedFee = 2,
        NonBillable = 3,
        Unspecified = 4,
        InternalOnly = Internal,
        HumanAndAiAtInvoice = TimeAndMaterials
    }
}
