/*
 * Recycles a batch of paths in one call and returns a single string.
 */
using System.Collections.Generic;

namespace VelviRo.Core.Models;

public interface IRecycleBin
{
    string Recycle(IReadOnlyList<string> paths);
}
