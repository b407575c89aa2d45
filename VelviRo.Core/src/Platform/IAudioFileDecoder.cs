/*
 * Decodes supported media files into float sample arrays, reporting progress as a double and
 * honouring cancellation; SupportedExtensions and IsSupported decide which files it accepts.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace VelviRo.Core.Platform;

public interface IAudioFileDecoder
{
    IReadOnlySet<string> SupportedExtensions { get; }

    bool IsSupported(string filePath);

    Task<float[]> ExtractAudioAsync(string filePath, IProgress<double> progress = null, CancellationToken cancellationToken = default);
}
