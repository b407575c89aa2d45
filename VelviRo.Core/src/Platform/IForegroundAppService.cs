/*
 * Returns information about whichever application currently has the foreground.
 */
namespace VelviRo.Core.Platform;

public interface IForegroundAppService
{
    ForegroundAppInfo GetForegroundApp();
}
