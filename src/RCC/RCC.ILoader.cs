/*
 * Defines a loader that turns one file name into byte arrays keyed by string.
 */
using System.Collections.Generic;

namespace RCC;

public interface ILoader
{
    Dictionary<string, byte[]> Load(string fileName);
}
