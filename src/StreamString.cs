/*
 * Frames strings in a memory-mapped view as a two-byte big-endian byte count followed by UTF-16
 * text; a zero count marks the region empty, which is how reader and writer pass the single slot
 * back and forth.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.Text;

namespace ProcessCommunication
{
	public class StreamString
	{
		private readonly MemoryMappedViewStream ioStream;
		private readonly UnicodeEncoding streamEncoding;

		public StreamString(MemoryMappedViewStream ioStream)
		{
			this.ioStream = ioStream;
			streamEncoding = new UnicodeEncoding();
		}

		public string ReadString()
		{
			int len;
			// The high byte comes first, so bytes 0x01 0x2C give 300 payload bytes, which is 150
			// characters.
			len = ioStream.ReadByte() * 256;
			len += ioStream.ReadByte();
			var inBuffer = new byte[len];
			ioStream.Read(inBuffer, 0, len);
			return streamEncoding.GetString(inBuffer);
		}

		public void BeginRead(Action<string> onComplete)
		{
			int len = 0;
			len = ioStream.ReadByte() * 256;
			len += ioStream.ReadByte();
			var inBuffer = new byte[len];
			ioStream.BeginRead(inBuffer, 0, len, asyncResult =>
			{
				ioStream.EndRead(asyncResult);
				onComplete(streamEncoding.GetString(inBuffer));
			}, null);
		}

		public int WriteString(string outString)
		{
			var outBuffer = streamEncoding.GetBytes(outString);
			var len = outBuffer.Length;
			// Counts above 65535 are capped and only that many bytes are written, yet the return
			// value is the full encoded length plus the two header bytes.
			if (len > UInt16.MaxValue)
			{
				len = UInt16.MaxValue;
			}

			ioStream.WriteByte((byte)(len / 256));
			ioStream.WriteByte((byte)(len & 255));
			ioStream.Write(outBuffer, 0, len);
			ioStream.Flush();

			return outBuffer.Length + 2;
		}

		public bool DoesStreamContainData()
		{
            ioStream.Position = 0;
            var len = ioStream.ReadByte() * 256 + ioStream.ReadByte();
            ioStream.Position = 0;
            return len > 0;
        }

		public void ClearStream()
		{
			ioStream.Position = 0;
			// Only the header is zeroed; the old payload stays but is ignored because readers go
			// by the count.
			ioStream.WriteByte(0);
			ioStream.WriteByte(0);
            ioStream.Position = 0;
			ioStream.Flush();
		}
    }
}
