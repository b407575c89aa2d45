/*
 * Single-method contract that resolves the current licence state on demand.
 */
namespace VelviRo.Core.Licensing;

public interface IEntitlementSource
{
    LicenseState Resolve();
}
