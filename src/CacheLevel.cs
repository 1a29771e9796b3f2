/*
 * Lists two cache levels with fixed values: memory 0, disk 1.
 */
using System;

namespace BelbeNo
{
    public enum CacheLevel
    {
        Memory = 0,
        Disk = 1
    }
}
