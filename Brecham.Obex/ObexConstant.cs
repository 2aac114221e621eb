/*
 * Holds fixed OBEX values, such as a 16-byte target that Connect can send.
 */
using System;

namespace Brecham.Obex
{
    public static class ObexConstant
    {
        public static class Target
        {
            public static readonly byte[] FolderBrowsing = {
                0xF9, 0xEC, 0x7B, 0xC4, 0x95, 0x3C, 0x11, 0xD2,
                0x98, 0x4E, 0x52, 0x54, 0x00, 0xDC, 0x9E, 0x09 };
        }
    }
}
