/*
 * Every Message gets its own copy of one random byte block, of Program.BUFFER_SIZE bytes, that is
 * filled once per process.
 */
using System;

namespace Privero.Samples
{
    [Serializable]
    public class Message
    {
        static Message()
        {
            _rnd = new Random(DateTime.Now.Millisecond);
            _buffer = new byte[Program.BUFFER_SIZE];
            _rnd.NextBytes(_buffer);
        }
        public Message()
        {
            byte[] buffer = new byte[Program.BUFFER_SIZE];
            // The copy gives each instance a separate array, so writing to one message's Buffer
            // leaves the shared block and other messages unchanged.
            _buffer.CopyTo(buffer, 0);
            Buffer = buffer;
        }
        private static Random _rnd;

        private static readonly byte[] _buffer;

        public byte[] Buffer { get; set; }
    }
}
