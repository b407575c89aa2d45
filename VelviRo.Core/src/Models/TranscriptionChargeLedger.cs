using VelviRo.Core.Licensing;

namespace VelviRo.Core.Models;
