/*
 * Mutable state shared by Download's response and read callbacks: one 100 KB (102400-byte) buffer
 * reused for every read, both streams, the expected and received byte counts and the start time
 * for the rate.
 */
using System;
using System.Net;

namespace Calvirel.Hammer.UpdateProgram
{
    public class RequestState
    {
        // state information for async page reguest
        public const int BUFFER_SIZE = 1024 * 100;
        public byte[] DataBuffer;
        public long ReceviedBytes;
        public long TotalBytes;
        public System.IO.FileStream ToStream;
        public System.IO.Stream FromStream;

        public WebRequest WebReq;
        public WebResponse WebResp;
        public DateTime StartTime;

        public RequestState(WebRequest req, System.IO.FileStream fs)
        {
            DataBuffer = new byte[BUFFER_SIZE];

            WebReq = req;
            ToStream = fs;
        }
    }
}
