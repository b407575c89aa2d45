/*
 * Speech model families; JSON stores them by name, so renaming a member breaks saved data.
 */
using System.Text.Json.Serialization;

namespace VelviRo.Core.Models;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ModelType
{
    WhisperGgml = 0,
    ParakeetCTC = 1,
    ParakeetTDT = 2,
    QwenASR = 3,
    Voxtral = 4,
    MMS = 5,
}
