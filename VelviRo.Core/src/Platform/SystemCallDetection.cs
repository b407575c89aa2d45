using VelviRo.Core.Audio;
using VelviRo.Core.Models;

namespace VelviRo.Core.Platform;
