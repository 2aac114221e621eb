/*
 * Signals an unexpected OBEX response code and shows it in hex.
 */
using System;

namespace Brecham.Obex
{
    public class ObexResponseException : Exception
    {
        public ObexResponseException(byte code)
            : base("OBEX response code 0x" + code.ToString("X2"))
        {
        }
    }
}
