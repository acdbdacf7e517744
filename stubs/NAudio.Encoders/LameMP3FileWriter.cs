// Stand-in for NAudio.Lame's LameMP3FileWriter, which wraps the native LAME MP3 encoder and is not
// served here. It encodes nothing: the bytes it is given go on to the output stream unchanged.
using System;
using System.IO;
using NAudio.Wave;

namespace NAudio.Lame
{
    public class LameMP3FileWriter : Stream
    {
        private readonly Stream output;

        public LameMP3FileWriter(Stream outStream, WaveFormat format, int bitRate)
        {
            output = outStream;
        }

        public override bool CanRead { get { return false; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return true; } }
        public override long Length { get { return output.Length; } }
        public override long Position { get { return output.Position; } set { throw new NotSupportedException(); } }

        public override void Write(byte[] buffer, int offset, int count)
        {
            output.Write(buffer, offset, count);
        }

        public override void Flush()
        {
            output.Flush();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }
    }
}
