/*
 * Adds execution providers to ONNX session options for a chosen device, which defaults to zero.
 */
using Microsoft.ML.OnnxRuntime;

namespace VelviRo.Core.Platform;

public interface IOnnxProviderSelector
{
    void ConfigureProviders(SessionOptions options, int deviceId = 0);
}
