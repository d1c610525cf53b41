// Replaces the SDK's HSPKCS11Wrapper types: PKCS#11 return codes, the PKCS#11 exception, the
// attribute and session structures and the attribute helpers, with only the members the plug-in calls.
// PKCS11Wrapper itself is the card stand-in's PKCS#11 side, in PKCS11Wrapper.cs.
using System;
using System.Runtime.InteropServices;

namespace HSPKCS11Wrapper
{
	public enum PKCS11ReturnCode : uint
	{
		CKR_OK = 0x00,
		CKR_HOST_MEMORY = 0x02,
		CKR_SLOT_ID_INVALID = 0x03,
		CKR_GENERAL_ERROR = 0x05,
		CKR_ARGUMENTS_BAD = 0x07,
		CKR_ATTRIBUTE_TYPE_INVALID = 0x12,
		CKR_ATTRIBUTE_VALUE_INVALID = 0x13,
		CKR_DATA_INVALID = 0x20,
		CKR_DEVICE_ERROR = 0x30,
		CKR_FUNCTION_NOT_SUPPORTED = 0x54,
		CKR_OBJECT_HANDLE_INVALID = 0x82,
		CKR_OPERATION_ACTIVE = 0x90,
		CKR_OPERATION_NOT_INITIALIZED = 0x91,
		CKR_PIN_INCORRECT = 0xA0,
		CKR_PIN_LOCKED = 0xA4,
		CKR_SESSION_HANDLE_INVALID = 0xB3,
		CKR_TEMPLATE_INCOMPLETE = 0xD0,
		CKR_TOKEN_NOT_PRESENT = 0xE0,
		CKR_USER_NOT_LOGGED_IN = 0x101,
		CKR_BUFFER_TOO_SMALL = 0x150,
		CKR_CRYPTOKI_NOT_INITIALIZED = 0x190,
		CKR_CRYPTOKI_ALREADY_INITIALIZED = 0x191,
		CKR_APPLET_NOT_FOUND = 0x80000000,
		CKR_KEY_CONTAINER_LIMIT_REACHED,
		CKR_ASSOCIATION_ID_FILTERED,
		CKR_ATTRIBUTE_CONVERSION_FAILED,
		CKR_CARD_CONTENT_NOT_FOUND,
		E_GENERALERROR
	}

	public class PKCS11Exception : Exception
	{
		public PKCS11ReturnCode returnCode;

		public PKCS11Exception(string message, PKCS11ReturnCode code) : base(message)
		{
			returnCode = code;
		}
	}

	public enum CK_ATTRIBUTE_TYPE : uint
	{
		CKA_CLASS = 0x000,
		CKA_TOKEN = 0x001,
		CKA_PRIVATE = 0x002,
		CKA_LABEL = 0x003,
		CKA_APPLICATION = 0x010,
		CKA_VALUE = 0x011,
		CKA_OBJECT_ID = 0x012,
		CKA_KEY_TYPE = 0x100,
		CKA_ID = 0x102,
		CKA_ENCRYPT = 0x104,
		CKA_DECRYPT = 0x105,
		CKA_SIGN = 0x108,
		CKA_VERIFY = 0x10A,
		CKA_MODULUS = 0x120,
		CKA_MODULUS_BITS = 0x121,
		CKA_PUBLIC_EXPONENT = 0x122,
		CKA_MODIFIABLE = 0x170
	}

	public struct CK_ATTRIBUTE
	{
		public CK_ATTRIBUTE_TYPE type;
		public IntPtr pValue;
		public uint ulValueLen;
	}

	public enum CK_OBJECT : uint
	{
		CKO_DATA = 0,
		CKO_CERTIFICATE = 1,
		CKO_PUBLIC_KEY = 2,
		CKO_PRIVATE_KEY = 3
	}

	public enum CK_USER_TYPE : uint
	{
		CKU_SO = 0,
		CKU_USER = 1
	}

	public enum CK_STATE : uint
	{
		CKS_RO_PUBLIC_SESSION = 0,
		CKS_RO_USER_FUNCTIONS = 1,
		CKS_RW_PUBLIC_SESSION = 2,
		CKS_RW_USER_FUNCTIONS = 3,
		CKS_RW_SO_FUNCTIONS = 4
	}

	/// <summary>
	/// Carries only the state, unlike the PKCS#11 CK_SESSION_INFO, which also has slotID, flags and
	/// ulDeviceError.
	/// </summary>
	public struct CK_SESSION_INFO
	{
		public CK_STATE state;
	}

	/// <summary>
	/// Carries only the description, unlike the PKCS#11 CK_SLOT_INFO, which also has
	/// manufacturerID, flags and hardware and firmware versions.
	/// </summary>
	public struct CK_SLOT_INFO
	{
		public string slotDescription;
	}

	public class CK_C_INITIALIZE_ARGS
	{
		public IntPtr pReserved;
	}

	public static class PKCS11Constants
	{
	}

	public static class PKCS11CKAUtils
	{
		public static PKCS11ReturnCode createAttribute(CK_ATTRIBUTE_TYPE type, uint value, out CK_ATTRIBUTE? attribute)
		{
			return createAttribute(type, BitConverter.GetBytes(value), out attribute);
		}

		public static PKCS11ReturnCode createAttribute(CK_ATTRIBUTE_TYPE type, bool value, out CK_ATTRIBUTE? attribute)
		{
			return createAttribute(type, new byte[] { (byte)(value ? 1 : 0) }, out attribute);
		}

		public static PKCS11ReturnCode createAttribute(CK_ATTRIBUTE_TYPE type, byte[] value, out CK_ATTRIBUTE? attribute)
		{
			attribute = null;
			if (value == null)
			{
				return PKCS11ReturnCode.CKR_ARGUMENTS_BAD;
			}
			IntPtr memory = Marshal.AllocHGlobal(Math.Max(value.Length, 1));
			Marshal.Copy(value, 0, memory, value.Length);
			attribute = new CK_ATTRIBUTE() { type = type, pValue = memory, ulValueLen = (uint)value.Length };
			return PKCS11ReturnCode.CKR_OK;
		}

		public static void destroyAttributes(ref CK_ATTRIBUTE?[] attributes)
		{
			if (attributes == null)
			{
				return;
			}
			foreach (CK_ATTRIBUTE? attribute in attributes)
			{
				if (attribute.HasValue && attribute.Value.pValue != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(attribute.Value.pValue);
				}
			}
			attributes = null;
		}
	}
}
