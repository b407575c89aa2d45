namespace VelviRo.Core.Models;
