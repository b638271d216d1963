/*
 * Exception thrown when a device function reply reports a status other than Ok, carrying that
 * status.
 */
using System;

namespace AlmeLor
{
    public class ProtocolError : Exception
    {
        public ProtocolCode ErrorCode {get; set;}
    }
}
