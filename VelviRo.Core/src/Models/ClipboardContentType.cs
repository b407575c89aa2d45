/*
 * Clipboard entry kinds, written to JSON by name rather than by number.
 */
using System.Text.Json.Serialization;

namespace VelviRo.Core.Models;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ClipboardContentType
{
    Text = 0,
    Image = 1,
    File = 2,
}
