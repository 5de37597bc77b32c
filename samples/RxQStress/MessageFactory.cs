/*
 * Builds one 500-byte message from a Random seeded with 42, so its bytes repeat across runs.
 * GetMessage hands out that same shared array on every call, while CopyMessage returns a new copy.
 */
using System;

namespace Privero.Samples
{
  public static class MessageFactory
  {
    static Random _rnd = new Random(42);
    static readonly byte[] _buffer = new byte[Privero.Samples.Program.BUFFER_SIZE];
    static MessageFactory()
    {
      _rnd.NextBytes(_buffer);
    }
    public static byte[] GetMessage()
    {
      return _buffer;
    }
    public static byte[] CopyMessage()
    {
      byte[] result = new byte[Privero.Samples.Program.BUFFER_SIZE];
      Buffer.BlockCopy(_buffer, 0, result, 0, Privero.Samples.Program.BUFFER_SIZE);
      return result;
    }
  }
}
