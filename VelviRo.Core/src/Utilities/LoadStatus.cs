/*
 * Outcomes of loading stored data: missing, loaded, partial, unreadable or corrupt.
 */
using System.Text.Json;

namespace VelviRo.Core.Utilities;

public enum LoadStatus
{
    Missing = 0,
    Loaded = 1,
    Partial = 2,
    Unreadable = 3,
    Corrupt = 4,
}
