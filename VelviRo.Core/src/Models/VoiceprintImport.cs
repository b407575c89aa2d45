/*
 * Classes of match for an imported voiceprint, and the choices for handling each one.
 */
namespace VelviRo.Core.Models;

public enum VoiceprintImportChoice
{
    Add = 0,
    Skip = 1,
    Merge = 2,
    KeepBoth = 3,
}

public enum VoiceprintImportClass
{
    New = 0,
    SameId = 1,
    SameName = 2,
    SameVoice = 3,
}
