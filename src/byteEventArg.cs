/*
 * Carries raw bytes, such as a serial read chunk or a packet.
 */
using System;

namespace Peldevia.Driver
{
    public class byteEventArg : EventArgs
    {
        public byte[] Data;

        public byteEventArg(byte[] data)
        {
            Data = data;
        }
    }
}
