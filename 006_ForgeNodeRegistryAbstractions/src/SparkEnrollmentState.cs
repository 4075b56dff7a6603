/*
 * Lists spark enrollment states; Enrolled shares Approved's value, so they compare equal.
 */
namespace Forge.NodeRegistry.Abstractions;

public enum SparkEnrollmentState
{
    Pending,
    Approved,
    Revoked,
    Enrolled = Approved,
}
