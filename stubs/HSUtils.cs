// Replaces the SDK's HSUtils namespace: common return codes, the common exception, conversion
// helpers and the StringValue attribute, with only the members the plug-in calls.
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace HSUtils
{
	public enum CommonReturnCode
	{
		S_OK = 0,
		E_BADARG,
		E_NOMEMORY,
		E_GENERICEXCEPTION,
		E_FUNCTIONNOTSUPPORTED,
		E_GENERALERROR
	}

	public class CommonException : Exception
	{
		public CommonReturnCode returnCode;

		public CommonException(string message, CommonReturnCode code) : base(message)
		{
			returnCode = code;
		}
	}

	public static class ConversionUtilities
	{
		public static string ByteArrayToHexString(byte[] data, string separator)
		{
			return string.Join(separator, Array.ConvertAll(data, b => b.ToString("X2")));
		}

		public static byte[] IntPtrToByteArray(IntPtr data, int length)
		{
			var bytes = new byte[length];
			if (length > 0)
			{
				Marshal.Copy(data, bytes, 0, length);
			}
			return bytes;
		}
	}

	[AttributeUsage(AttributeTargets.Field)]
	public class StringValueAttribute : Attribute
	{
		public string Value { get; }

		public StringValueAttribute(string value)
		{
			Value = value;
		}
	}

	public static class StringValueExtension
	{
		public static string ToStringValue(this Enum value)
		{
			FieldInfo field = value.GetType().GetField(value.ToString());
			return field?.GetCustomAttribute<StringValueAttribute>()?.Value ?? value.ToString();
		}

		public static T ToEnum<T>(this string value) where T : struct, Enum
		{
			foreach (T member in Enum.GetValues<T>())
			{
				if (member.ToStringValue() == value || member.ToString() == value)
				{
					return member;
				}
			}
			throw new ArgumentException("'" + value + "' names no member of " + typeof(T).Name);
		}

		public static IntPtr EnumStringValueToIntPtr(this Enum value)
		{
			return Marshal.StringToHGlobalAnsi(value.ToStringValue());
		}
	}

	public static class HSErrorCodeHelpers
	{
	}

	public static class Utilities
	{
	}
}
