// Replaces the SDK's HSPKCS11Utils types: code mappings, object attribute reads, token and slot
// details, card content entries and the object container, with only the members the plug-in calls.
// The base class P11CSPKeyContainerProcessor is in P11CSPKeyContainerProcessor.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using HSPKCS11Wrapper;
using HSUtils;
using HSWinSCard;
using SmartCardInfo;

namespace HSPKCS11Utils
{
	public static class PKCS11Utilities
	{
		public static PKCS11ReturnCode SCardReturnCodeToPKCS11ReturnCode(SCardFunctionReturnCodes code)
		{
			switch (code)
			{
				case SCardFunctionReturnCodes.SCARD_S_SUCCESS:
					return PKCS11ReturnCode.CKR_OK;
				case SCardFunctionReturnCodes.SCARD_W_WRONG_CHV:
					return PKCS11ReturnCode.CKR_PIN_INCORRECT;
				case SCardFunctionReturnCodes.SCARD_W_CHV_BLOCKED:
					return PKCS11ReturnCode.CKR_PIN_LOCKED;
				case SCardFunctionReturnCodes.SCARD_E_UNKNOWN_READER:
					return PKCS11ReturnCode.CKR_TOKEN_NOT_PRESENT;
				default:
					return PKCS11ReturnCode.CKR_DEVICE_ERROR;
			}
		}

		public static CommonReturnCode PKCS11ReturnCodeToCommonReturnCode(PKCS11ReturnCode code)
		{
			switch (code)
			{
				case PKCS11ReturnCode.CKR_OK:
					return CommonReturnCode.S_OK;
				case PKCS11ReturnCode.CKR_ARGUMENTS_BAD:
					return CommonReturnCode.E_BADARG;
				case PKCS11ReturnCode.CKR_HOST_MEMORY:
					return CommonReturnCode.E_NOMEMORY;
				case PKCS11ReturnCode.CKR_FUNCTION_NOT_SUPPORTED:
					return CommonReturnCode.E_FUNCTIONNOTSUPPORTED;
				default:
					return CommonReturnCode.E_GENERALERROR;
			}
		}

		/// <summary>
		/// Reads each wanted attribute of the object into new memory: its length first, then its
		/// value. An attribute the object does not have is left out. The wanted array stays the caller's.
		/// </summary>
		public static PKCS11ReturnCode getObjectAttributesByObjectHandle(PKCS11Wrapper wrapper, uint session, uint handle, CK_ATTRIBUTE?[] wanted, ref PKCS11ObjectContainer container)
		{
			var attributes = new List<CK_ATTRIBUTE>();
			PKCS11ReturnCode rv = PKCS11ReturnCode.CKR_OK;
			foreach (CK_ATTRIBUTE? attribute in wanted.Where(entry => entry.HasValue))
			{
				var query = new CK_ATTRIBUTE[] { new CK_ATTRIBUTE() { type = attribute.Value.type } };
				if ((rv = wrapper.C_GetAttributeValue(session, handle, query)) == PKCS11ReturnCode.CKR_ATTRIBUTE_TYPE_INVALID)
				{
					rv = PKCS11ReturnCode.CKR_OK;
					continue;
				}
				if (rv == PKCS11ReturnCode.CKR_OK)
				{
					query[0].pValue = Marshal.AllocHGlobal((int)Math.Max(query[0].ulValueLen, 1));
					rv = wrapper.C_GetAttributeValue(session, handle, query);
					attributes.Add(query[0]);
				}
				if (rv != PKCS11ReturnCode.CKR_OK)
				{
					attributes.ForEach(entry => Marshal.FreeHGlobal(entry.pValue));
					return rv;
				}
			}
			container = new PKCS11ObjectContainer(handle, attributes);
			return rv;
		}
	}

	public static class Utilities
	{
	}

	public class P11SlotDetails
	{
		public uint slotID;
		public CK_SLOT_INFO slotInfo;
	}

	public class P11TokenDetails
	{
		public P11SlotDetails parentSlot;
		public CardInfo cardInfo;
	}

	public interface IP11CardContentEntry
	{
		byte[] associationID { get; set; }
		object associationReference { get; set; }
		PKCS11ObjectContainer containerObject { get; set; }
		PKCS11ObjectContainer privateKeyObject { get; set; }
		PKCS11ObjectContainer publicKeyObject { get; set; }
		PKCS11ObjectContainer certificateObject { get; set; }
	}

	public class P11CardContentEntry : IP11CardContentEntry
	{
		public byte[] associationID { get; set; }
		public object associationReference { get; set; }
		public PKCS11ObjectContainer containerObject { get; set; }
		public PKCS11ObjectContainer privateKeyObject { get; set; }
		public PKCS11ObjectContainer publicKeyObject { get; set; }
		public PKCS11ObjectContainer certificateObject { get; set; }
	}

	public enum P11KeyPairType
	{
		Unknown,
		Signature,
		KeyExchange
	}

	public enum P11KeyPairSize : uint
	{
		Unknown = 0,
		RSA1024 = 1024,
		RSA2048 = 2048
	}

	public enum P11KeyTypes : uint
	{
		RSA = 0,
		None = 0xFFFFFFFF
	}

	public class P11ContentEntryKeyDetails
	{
		public P11KeyPairType keyPairType;
		public P11KeyPairSize keyPairSize;
		public P11KeyTypes P11KeyType;
	}

	[Flags]
	public enum P11CONTENTSRCH
	{
		Q_NONE = 0,
		Q_EXACT = 1,
		Q_PARTIAL = 2,
		Q_DELETE = 4,
		Q_MODIFIABLE = 8
	}

	public enum P11ATTRIBVALSRCH
	{
		Exact
	}

	public enum P11ObjectDetectedResult
	{
		None,
		ascDiscoveryMethodUsed
	}

	/// <summary>An object's handle with the attributes read from it, their values in unmanaged memory.</summary>
	public class PKCS11ObjectContainer
	{
		private readonly uint handle;
		private readonly List<CK_ATTRIBUTE> attributes;

		public PKCS11ObjectContainer(uint handle, List<CK_ATTRIBUTE> attributes)
		{
			this.handle = handle;
			this.attributes = attributes;
		}

		public uint getObjectHandle()
		{
			return handle;
		}

		public List<CK_ATTRIBUTE> getAttributes()
		{
			return attributes;
		}

		/// <summary>The object's class from its CKA_CLASS; null when it has none.</summary>
		public CK_OBJECT? getClassType()
		{
			return findAttribute(CK_ATTRIBUTE_TYPE.CKA_CLASS, out CK_ATTRIBUTE? attribute) == PKCS11ReturnCode.CKR_OK
				? (CK_OBJECT)Marshal.ReadInt32(attribute.Value.pValue) : null;
		}

		public PKCS11ReturnCode findAttribute(CK_ATTRIBUTE_TYPE type, out CK_ATTRIBUTE? attribute)
		{
			int index = attributes.FindIndex(entry => entry.type == type);
			attribute = index < 0 ? null : attributes[index];
			return index < 0 ? PKCS11ReturnCode.CKR_ATTRIBUTE_TYPE_INVALID : PKCS11ReturnCode.CKR_OK;
		}

		/// <summary>CKR_OK when the attribute's bytes equal the first length bytes of value.</summary>
		public PKCS11ReturnCode hasAttributeWithValue(CK_ATTRIBUTE_TYPE type, P11ATTRIBVALSRCH search, byte[] value, int length)
		{
			PKCS11ReturnCode rv = findAttribute(type, out CK_ATTRIBUTE? attribute);
			if (rv == PKCS11ReturnCode.CKR_OK && (attribute.Value.ulValueLen != length
				|| !ConversionUtilities.IntPtrToByteArray(attribute.Value.pValue, length).SequenceEqual(value.Take(length))))
			{
				rv = PKCS11ReturnCode.CKR_ATTRIBUTE_VALUE_INVALID;
			}
			return rv;
		}
	}
}
