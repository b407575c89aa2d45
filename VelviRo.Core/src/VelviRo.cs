using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Encodings.Web;
using NAudio.Wave;
using VelviRo.Core.Platform;

namespace VelviRo.Core;
