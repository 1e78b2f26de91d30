// Stand-in for the static class MTBTool of the microscope software's API, which is not
// available here: only the members that the simulation uses. The CAN29 converters really pack
// and unpack, least significant byte first (BitConverter on x86).
using System;
using System.Collections.Generic;
using System.Text;

namespace ZENLELIO.MTB.MicControl
{
	public static partial class MTBTool
	{
		/// <summary>
		/// Packs the values one after another: byte 1, short/ushort 2, int/uint/float 4,
		/// long/ulong/double 8 bytes, a string one byte a character, a byte[] as it is.
		/// </summary>
		public static byte[] ConvertCan29Data(params object[] datas)
		{
			List<byte> bytes = new List<byte>();
			if (datas != null)
			{
				foreach (object data in datas)
				{
					Append(bytes, data);
				}
			}
			return bytes.ToArray();
		}

		private static void Append(List<byte> bytes, object data)
		{
			if (data == null)
			{
				return;
			}
			if (data is Enum)
			{
				data = Convert.ChangeType(data, Enum.GetUnderlyingType(data.GetType()));
			}
			if (data is byte[])
			{
				bytes.AddRange((byte[])data);
			}
			else if (data is object[])
			{
				foreach (object item in (object[])data)
				{
					Append(bytes, item);
				}
			}
			else if (data is string)
			{
				foreach (char c in (string)data)
				{
					bytes.Add((byte)c);
				}
			}
			else if (data is byte || data is sbyte || data is bool || data is char)
			{
				bytes.Add(Convert.ToByte(data is sbyte ? (byte)(sbyte)data : data));
			}
			else if (data is short) { bytes.AddRange(BitConverter.GetBytes((short)data)); }
			else if (data is ushort) { bytes.AddRange(BitConverter.GetBytes((ushort)data)); }
			else if (data is int) { bytes.AddRange(BitConverter.GetBytes((int)data)); }
			else if (data is uint) { bytes.AddRange(BitConverter.GetBytes((uint)data)); }
			else if (data is float) { bytes.AddRange(BitConverter.GetBytes((float)data)); }
			else if (data is long) { bytes.AddRange(BitConverter.GetBytes((long)data)); }
			else if (data is ulong) { bytes.AddRange(BitConverter.GetBytes((ulong)data)); }
			else if (data is double) { bytes.AddRange(BitConverter.GetBytes((double)data)); }
			else
			{
				throw new ArgumentException("ConvertCan29Data: no CAN29 form for " + data.GetType());
			}
		}

		public static short ConvertCan29Short(byte[] data, int offset)
		{
			return BitConverter.ToInt16(data, offset);
		}

		public static ushort ConvertCan29UShort(byte[] data, int offset)
		{
			return BitConverter.ToUInt16(data, offset);
		}

		public static int ConvertCan29Long(byte[] data, int offset)
		{
			return BitConverter.ToInt32(data, offset);
		}

		public static uint ConvertCan29ULong(byte[] data, int offset)
		{
			return BitConverter.ToUInt32(data, offset);
		}

		public static float ConvertCan29Float(byte[] data, int offset)
		{
			return BitConverter.ToSingle(data, offset);
		}

		public static double ConvertCan29Double(byte[] data, int offset)
		{
			return BitConverter.ToDouble(data, offset);
		}

		/// <summary>
		/// The characters from offset to the end of the data or to the first 0 byte.
		/// </summary>
		public static string ConvertCan29String(byte[] data, int offset)
		{
			StringBuilder text = new StringBuilder();
			for (int i = offset; i < data.Length && data[i] != 0; i++)
			{
				text.Append((char)data[i]);
			}
			return text.ToString();
		}
	}
}
