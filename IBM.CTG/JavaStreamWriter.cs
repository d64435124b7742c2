using System;
using System.IO;
using System.Text;

namespace IBM.CTG
{
	/// <summary>
	/// Writes the gateway's wire format to a stream: integers big-endian, strings as single
	/// bytes (Latin-1) or as length-prefixed UTF-8.
	/// </summary>
	internal class JavaStreamWriter
	{
		private readonly Stream stream;

		public JavaStreamWriter(Stream stream)
		{
			this.stream = stream;
		}

		public void WriteInt(int value)
		{
			stream.WriteByte((byte)(value >> 24));
			stream.WriteByte((byte)(value >> 16));
			stream.WriteByte((byte)(value >> 8));
			stream.WriteByte((byte)value);
		}

		public void WriteShort(short value)
		{
			stream.WriteByte((byte)(value >> 8));
			stream.WriteByte((byte)value);
		}

		public void WriteByte(byte value)
		{
			stream.WriteByte(value);
		}

		public void WriteBool(bool value)
		{
			stream.WriteByte(value ? (byte)1 : (byte)0);
		}

		/// <summary>
		/// Writes one byte a character, with no length.
		/// </summary>
		public void WriteString(string value)
		{
			byte[] bytes = Encoding.Latin1.GetBytes(value);
			stream.Write(bytes, 0, bytes.Length);
		}

		/// <summary>
		/// Writes the string as single bytes, cut or blank-padded to length bytes; null gives
		/// length blanks.
		/// </summary>
		public void WritePaddedString(string value, int length)
		{
			byte[] bytes = new byte[length];
			Array.Fill(bytes, (byte)' ');
			if (value != null)
				Encoding.Latin1.GetBytes(value, 0, Math.Min(value.Length, length), bytes, 0);
			stream.Write(bytes, 0, length);
		}

		/// <summary>
		/// Writes a 2-byte length and then the UTF-8 bytes; null is written as "".
		/// </summary>
		public void WriteUTF(string value)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(value ?? String.Empty);
			WriteShort((short)bytes.Length);
			stream.Write(bytes, 0, bytes.Length);
		}

		/// <summary>
		/// Writes the length and then the password blank-padded to a multiple of 16 bytes (at
		/// least 16), and returns where the password bytes stand so that traces can hide them.
		/// </summary>
		public MaskSection WritePassword(string password)
		{
			int length = (password == null) ? 0 : password.Length;
			length = Math.Max(16, (length + 15) / 16 * 16);
			WriteInt(length);
			MaskSection mask = new MaskSection((int)stream.Position, length);
			WritePaddedString(password, length);
			return mask;
		}

		public void WriteBytes(byte[] buffer, int offset, int count)
		{
			stream.Write(buffer, offset, count);
		}
	}
}
