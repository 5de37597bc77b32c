using System;

namespace Privero.Samples
{
    [Serializable]
    public class Message
    {
        static Message()
        {
            _rnd = new Random(DateTime.Now.Millisecond);
            _buffer = new byte[500];
            _rnd.NextBytes(_buffer);
        }
        public Message()
        {
            byte[] foo = new byte[500];
            _buffer.CopyTo(foo, 0);
            Bufer = foo;
        }
        private static Random _rnd;

        private static readonly byte[] _buffer;

        public byte[] Bufer { get; set; }
    }
}
