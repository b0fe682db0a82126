/*
 * Pairs a command reference with a 64-bit state value; the type carries no behavior.
 */
using IXROREN.neXt.Globals;
using System;
using System.Collections.Concurrent;

namespace XPlane10
{
    public class CommandQueue
    {
        public long CommandRef;
        public UInt64 CommandState;
    } // CommandQueue
} // namespace
