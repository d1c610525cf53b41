// Replaces the SDK's PKCS11Wrapper: the PKCS#11 side of the in-memory card stand-in (StandInCard).
// The stand-in is the library; the library path is only recorded and nothing is loaded.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using HSPKCS11Utils;
using HSUtils;
using Attributes = System.Collections.Generic.Dictionary<HSPKCS11Wrapper.CK_ATTRIBUTE_TYPE, byte[]>;

namespace HSPKCS11Wrapper
{
	public class PKCS11Wrapper
	{
		private class Session
		{
			public uint slotID;
			public bool readWrite;
			public CK_USER_TYPE? user;
			public Queue<uint> found;
		}

		public readonly string libraryPath;
		public bool isInitialized;
		public CK_C_INITIALIZE_ARGS cryptokiInitializeArguments;
		private string applet;
		private readonly Dictionary<uint, Session> sessions = new Dictionary<uint, Session>();
		private uint lastSession;

		public PKCS11Wrapper(string libraryPath)
		{
			this.libraryPath = libraryPath;
		}

		/// <summary>Keeps the arguments; pReserved, read as an ANSI string, names the applet (CSP when none).</summary>
		public PKCS11ReturnCode C_Initialize(CK_C_INITIALIZE_ARGS args)
		{
			if (isInitialized)
			{
				return PKCS11ReturnCode.CKR_CRYPTOKI_ALREADY_INITIALIZED;
			}
			cryptokiInitializeArguments = args;
			// PKCS#11 requires pReserved to be null and gives CKR_ARGUMENTS_BAD otherwise, but
			// this stub reads it as an ANSI string and uses that text as the applet name for every
			// later object call.
			applet = args != null && args.pReserved != IntPtr.Zero ? Marshal.PtrToStringAnsi(args.pReserved) : "CSP";
			isInitialized = true;
			return PKCS11ReturnCode.CKR_OK;
		}

		public PKCS11ReturnCode C_Finalize(IntPtr reserved)
		{
			if (!isInitialized)
			{
				return PKCS11ReturnCode.CKR_CRYPTOKI_NOT_INITIALIZED;
			}
			sessions.Clear();
			isInitialized = false;
			return PKCS11ReturnCode.CKR_OK;
		}

		public PKCS11ReturnCode C_OpenSession(uint slotID, bool readWrite, out uint session)
		{
			session = 0;
			if (!isInitialized)
			{
				return PKCS11ReturnCode.CKR_CRYPTOKI_NOT_INITIALIZED;
			}
			if (StandInCard.BySlot(slotID) == null)
			{
				return PKCS11ReturnCode.CKR_SLOT_ID_INVALID;
			}
			session = ++lastSession;
			sessions[session] = new Session() { slotID = slotID, readWrite = readWrite };
			return PKCS11ReturnCode.CKR_OK;
		}

		public PKCS11ReturnCode C_CloseAllSessions(uint slotID)
		{
			if (!isInitialized)
			{
				return PKCS11ReturnCode.CKR_CRYPTOKI_NOT_INITIALIZED;
			}
			foreach (uint handle in sessions.Where(entry => entry.Value.slotID == slotID).Select(entry => entry.Key).ToList())
			{
				sessions.Remove(handle);
			}
			return PKCS11ReturnCode.CKR_OK;
		}

		public PKCS11ReturnCode C_Login(uint session, CK_USER_TYPE userType, string pin, uint pinLen)
		{
			PKCS11ReturnCode rv = Find(session, out Session s, out StandInCard card);
			// No check is made for a user already logged in, so a second login gives CKR_OK here;
			// PKCS#11 answers CKR_USER_ALREADY_LOGGED_IN.
			if (rv == PKCS11ReturnCode.CKR_OK && (rv = PKCS11Utilities.SCardReturnCodeToPKCS11ReturnCode((userType == CK_USER_TYPE.CKU_SO ? card.soPin : card.userPin).Verify(pin))) == PKCS11ReturnCode.CKR_OK)
			{
				s.user = userType;
			}
			return rv;
		}

		public PKCS11ReturnCode C_GetSessionInfo(uint session, ref CK_SESSION_INFO info)
		{
			PKCS11ReturnCode rv = Find(session, out Session s, out _);
			if (rv == PKCS11ReturnCode.CKR_OK)
			{
				info.state = s.user == null ? (s.readWrite ? CK_STATE.CKS_RW_PUBLIC_SESSION : CK_STATE.CKS_RO_PUBLIC_SESSION)
					: !s.readWrite ? CK_STATE.CKS_RO_USER_FUNCTIONS
					: s.user == CK_USER_TYPE.CKU_SO ? CK_STATE.CKS_RW_SO_FUNCTIONS : CK_STATE.CKS_RW_USER_FUNCTIONS;
			}
			return rv;
		}

		/// <summary>The old PIN must be the user PIN, or the SO PIN in a session logged in as SO.</summary>
		public PKCS11ReturnCode C_SetPIN(uint session, string oldPin, uint oldLen, string newPin, uint newLen)
		{
			PKCS11ReturnCode rv = Find(session, out Session s, out StandInCard card);
			if (rv != PKCS11ReturnCode.CKR_OK)
			{
				return rv;
			}
			StandInCard.Pin pin = s.user == CK_USER_TYPE.CKU_SO ? card.soPin : card.userPin;
			if ((rv = PKCS11Utilities.SCardReturnCodeToPKCS11ReturnCode(pin.Verify(oldPin))) == PKCS11ReturnCode.CKR_OK)
			{
				// PKCS#11 refuses C_SetPIN in a read-only session with CKR_SESSION_READ_ONLY, but
				// this stub changes the PIN whatever the session's readWrite flag.
				pin.Value = newPin;
			}
			return rv;
		}

		public PKCS11ReturnCode C_CreateObject(uint session, CK_ATTRIBUTE?[] template, out uint handle)
		{
			handle = 0;
			PKCS11ReturnCode rv = Find(session, out _, out StandInCard card);
			if (rv == PKCS11ReturnCode.CKR_OK)
			{
				handle = card.Add(applet, Read(template));
			}
			return rv;
		}

		/// <summary>Makes a real RSA key of the public template's CKA_MODULUS_BITS.</summary>
		public PKCS11ReturnCode C_GenerateKeyPair(uint session, CK_ATTRIBUTE?[] publicKeyTemplate, CK_ATTRIBUTE?[] privateKeyTemplate, out uint publicKey, out uint privateKey)
		{
			publicKey = privateKey = 0;
			PKCS11ReturnCode rv = Find(session, out _, out StandInCard card);
			if (rv != PKCS11ReturnCode.CKR_OK)
			{
				return rv;
			}
			Attributes publicAttributes = Read(publicKeyTemplate);
			Attributes privateAttributes = Read(privateKeyTemplate);
			if (!publicAttributes.TryGetValue(CK_ATTRIBUTE_TYPE.CKA_MODULUS_BITS, out byte[] bits))
			{
				return PKCS11ReturnCode.CKR_TEMPLATE_INCOMPLETE;
			}
			using (RSA rsa = RSA.Create((int)BitConverter.ToUInt32(bits)))
			{
				RSAParameters key = rsa.ExportParameters(false);
				publicAttributes[CK_ATTRIBUTE_TYPE.CKA_MODULUS] = key.Modulus;
				publicAttributes[CK_ATTRIBUTE_TYPE.CKA_PUBLIC_EXPONENT] = key.Exponent;
			}
			publicAttributes[CK_ATTRIBUTE_TYPE.CKA_CLASS] = BitConverter.GetBytes((uint)CK_OBJECT.CKO_PUBLIC_KEY);
			privateAttributes[CK_ATTRIBUTE_TYPE.CKA_CLASS] = BitConverter.GetBytes((uint)CK_OBJECT.CKO_PRIVATE_KEY);
			if (!publicAttributes.ContainsKey(CK_ATTRIBUTE_TYPE.CKA_ID) && privateAttributes.TryGetValue(CK_ATTRIBUTE_TYPE.CKA_ID, out byte[] id))
			{
				publicAttributes[CK_ATTRIBUTE_TYPE.CKA_ID] = id;
			}
			publicKey = card.Add(applet, publicAttributes);
			privateKey = card.Add(applet, privateAttributes);
			return rv;
		}

		/// <summary>
		/// No buffer gives the value's length, a buffer gets the bytes; too small a buffer is
		/// CKR_BUFFER_TOO_SMALL and an absent attribute CKR_ATTRIBUTE_TYPE_INVALID.
		/// </summary>
		public PKCS11ReturnCode C_GetAttributeValue(uint session, uint handle, CK_ATTRIBUTE[] template)
		{
			PKCS11ReturnCode rv = FindObject(session, handle, out Attributes attributes);
			// The loop stops at the first absent or too-small attribute and leaves later entries
			// untouched; PKCS#11 requires every attribute of the template to be processed even
			// when one of these errors is returned.
			for (int i = 0; rv == PKCS11ReturnCode.CKR_OK && i < template.Length; i++)
			{
				if (!attributes.TryGetValue(template[i].type, out byte[] value))
				{
					template[i].ulValueLen = uint.MaxValue;
					rv = PKCS11ReturnCode.CKR_ATTRIBUTE_TYPE_INVALID;
				}
				else if (template[i].pValue == IntPtr.Zero)
				{
					template[i].ulValueLen = (uint)value.Length;
				}
				else if (template[i].ulValueLen < value.Length)
				{
					template[i].ulValueLen = uint.MaxValue;
					rv = PKCS11ReturnCode.CKR_BUFFER_TOO_SMALL;
				}
				else
				{
					Marshal.Copy(value, 0, template[i].pValue, value.Length);
					template[i].ulValueLen = (uint)value.Length;
				}
			}
			return rv;
		}

		/// <summary>Starts a search of the active applet's objects for those matching every attribute of the template.</summary>
		public PKCS11ReturnCode C_FindObjectsInit(uint session, CK_ATTRIBUTE?[] template)
		{
			PKCS11ReturnCode rv = Find(session, out Session s, out StandInCard card);
			if (rv != PKCS11ReturnCode.CKR_OK)
			{
				return rv;
			}
			if (s.found != null)
			{
				return PKCS11ReturnCode.CKR_OPERATION_ACTIVE;
			}
			Attributes wanted = Read(template);
			s.found = new Queue<uint>(card.Objects(applet)
				.Where(entry => wanted.All(w => entry.Value.TryGetValue(w.Key, out byte[] value) && value.SequenceEqual(w.Value)))
				.Select(entry => entry.Key));
			return rv;
		}

		public PKCS11ReturnCode C_FindObjects(uint session, uint[] objects, uint maxCount, out uint count)
		{
			count = 0;
			PKCS11ReturnCode rv = Find(session, out Session s, out _);
			if (rv == PKCS11ReturnCode.CKR_OK && s.found == null)
			{
				rv = PKCS11ReturnCode.CKR_OPERATION_NOT_INITIALIZED;
			}
			while (rv == PKCS11ReturnCode.CKR_OK && count < maxCount && s.found.Count > 0)
			{
				objects[count++] = s.found.Dequeue();
			}
			return rv;
		}

		public PKCS11ReturnCode C_FindObjectsFinal(uint session)
		{
			PKCS11ReturnCode rv = Find(session, out Session s, out _);
			if (rv == PKCS11ReturnCode.CKR_OK && s.found == null)
			{
				rv = PKCS11ReturnCode.CKR_OPERATION_NOT_INITIALIZED;
			}
			if (rv == PKCS11ReturnCode.CKR_OK)
			{
				s.found = null;
			}
			return rv;
		}

		public PKCS11ReturnCode C_DestroyObject(uint session, uint handle)
		{
			PKCS11ReturnCode rv = FindObject(session, handle, out _);
			if (rv == PKCS11ReturnCode.CKR_OK)
			{
				StandInCard.BySlot(sessions[session].slotID).Objects(applet).Remove(handle);
			}
			return rv;
		}

		private PKCS11ReturnCode Find(uint session, out Session s, out StandInCard card)
		{
			s = null;
			card = null;
			if (!isInitialized)
			{
				return PKCS11ReturnCode.CKR_CRYPTOKI_NOT_INITIALIZED;
			}
			if (!sessions.TryGetValue(session, out s))
			{
				return PKCS11ReturnCode.CKR_SESSION_HANDLE_INVALID;
			}
			card = StandInCard.BySlot(s.slotID);
			return card == null ? PKCS11ReturnCode.CKR_TOKEN_NOT_PRESENT : PKCS11ReturnCode.CKR_OK;
		}

		private PKCS11ReturnCode FindObject(uint session, uint handle, out Attributes attributes)
		{
			attributes = null;
			PKCS11ReturnCode rv = Find(session, out _, out StandInCard card);
			if (rv == PKCS11ReturnCode.CKR_OK && !card.Objects(applet).TryGetValue(handle, out attributes))
			{
				rv = PKCS11ReturnCode.CKR_OBJECT_HANDLE_INVALID;
			}
			return rv;
		}

		/// <summary>Copies a template's attribute bytes out of unmanaged memory.</summary>
		private static Attributes Read(CK_ATTRIBUTE?[] template)
		{
			var attributes = new Attributes();
			foreach (CK_ATTRIBUTE? attribute in template ?? new CK_ATTRIBUTE?[0])
			{
				if (attribute.HasValue)
				{
					attributes[attribute.Value.type] = ConversionUtilities.IntPtrToByteArray(attribute.Value.pValue, (int)attribute.Value.ulValueLen);
				}
			}
			return attributes;
		}
	}
}
