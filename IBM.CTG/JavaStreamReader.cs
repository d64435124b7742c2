using System;
using System.IO;
using System.Text;

namespace IBM.CTG
{
	/// <summary>
	/// Reads the gateway's wire format from a stream, the counterpart of JavaStreamWriter. It
	/// reads no further than each call asks, so the stream stays aligned for other readers.
	/// </summary>
	internal class JavaStreamReader
	{
		private readonly Stream stream;

		public JavaStreamReader(Stream stream)
		{
			this.stream = stream;
		}

		/// <summary>
		/// Returns -1 when the stream ends before the first byte; a stream that ends inside the
		/// integer throws EndOfStreamException.
		/// </summary>
		public int ReadInt()
		{
			int first = stream.ReadByte();
			if (first == -1)
				return -1;
			byte[] rest = ReadBytes(3);
			return (first << 24) | (rest[0] << 16) | (rest[1] << 8) | rest[2];
		}

		public byte ReadByte()
		{
			int value = stream.ReadByte();
			if (value == -1)
				throw new EndOfStreamException();
			return (byte)value;
		}

		public bool ReadBool()
		{
			return ReadByte() != 0;
		}

		/// <summary>
		/// Reads length single-byte characters, untrimmed.
		/// </summary>
		public string ReadString(int length)
		{
			return Encoding.Latin1.GetString(ReadBytes(length));
		}

		/// <summary>
		/// Reads length single-byte characters, cut at the first NUL, trailing blanks trimmed.
		/// </summary>
		public string ReadAndTrimString(int length)
		{
			string value = ReadString(length);
			int nul = value.IndexOf('\0');
			if (nul != -1)
				value = value.Substring(0, nul);
			return value.TrimEnd(' ');
		}

		/// <summary>
		/// Reads a 2-byte length and then that many UTF-8 bytes.
		/// </summary>
		public string ReadUTF()
		{
			byte[] length = ReadBytes(2);
			return Encoding.UTF8.GetString(ReadBytes((length[0] << 8) | length[1]));
		}

		public byte[] ReadBytes(int count)
		{
			byte[] buffer = new byte[count];
			ReadBytes(buffer, 0, count);
			return buffer;
		}

		/// <summary>
		/// Fills exactly count bytes of the buffer, or throws EndOfStreamException.
		/// </summary>
		public void ReadBytes(byte[] buffer, int offset, int count)
		{
			stream.ReadExactly(buffer, offset, count);
		}
	}
}
