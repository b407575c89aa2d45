using System.IO.Compression;

namespace VelviRo.Core.Platform;
