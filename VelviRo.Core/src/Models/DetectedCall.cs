using VelviRo.Core.Audio;

namespace VelviRo.Core.Models;
