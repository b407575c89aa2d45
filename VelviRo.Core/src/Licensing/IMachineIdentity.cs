/*
 * Exposes one string that identifies the current machine, read on demand.
 */
namespace VelviRo.Core.Licensing;

public interface IMachineIdentity
{
    string Current { get; }
}
