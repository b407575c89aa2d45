using System.IO.Compression;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using VelviRo.Core.Platform;

namespace VelviRo.Core.Utilities;
