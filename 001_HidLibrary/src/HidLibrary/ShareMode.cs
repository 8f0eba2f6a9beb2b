/*
 * Flags that combine, so 3 allows shared reading and writing, while 0 allows no sharing.
 */
using System;

namespace HidLibrary
{
    [Flags]
    public enum ShareMode
    {
        Exclusive = 0,
        ShareRead = 1,
        ShareWrite = 2
    }
}
