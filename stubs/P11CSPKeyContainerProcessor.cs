// Replaces the SDK's base class of card processors: the hooks a processor overrides, and the
// flows that call them (life cycle, key container and key pair creation, certificate template,
// content search), written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using HSPKCS11Wrapper;
using HSUtils;
using SmartCardInfo;

namespace HSPKCS11Utils
{
	public abstract class P11CSPKeyContainerProcessor
	{
		/// <summary>The library the processor was initialized with; the host passes it to the processor's members.</summary>
		public PKCS11Wrapper wrapper;

		public abstract string AssociationIDString(byte[] associationID);
		public abstract PKCS11ReturnCode OnGetActiveApplet(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, out IAppletInfo outAppletInfo);
		public abstract PKCS11ReturnCode OnSetActiveApplet(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, IAppletInfo appletInfo);
		public abstract PKCS11ReturnCode OnGetSerialNumber(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, out string outSerialNo);
		public abstract PKCS11ReturnCode OnProcessCreateAssociatedKeyPair(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, byte[] associationID, P11ContentEntryKeyDetails keyPairDetails, List<IP11CardContentEntry> existingKeyContainers, out uint outPublicKeyHandle, out uint outPrivateKeyHandle);
		public abstract PKCS11ReturnCode OnProcessCreateAssociatedKeyPair(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, byte[] associationID, P11ContentEntryKeyDetails keyPairDetails, List<IP11CardContentEntry> existingKeyContainers, out uint outPublicKeyHandle, out uint outPrivateKeyHandle, out byte[] outASN1PublicKey);
		public abstract PKCS11ReturnCode GetAssociationReference(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, byte[] associationID, IP11CardContentEntry keyContainer, out byte[] outAssociationReference);
		public abstract PKCS11ReturnCode OnFilterAssociationID(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, byte[] associationID);
		public abstract PKCS11ReturnCode GetAssociationReferenceForContentEntryObject(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, byte[] associationID, ref PKCS11ObjectContainer objCont, out byte[] outAssociationReference);
		public abstract PKCS11ReturnCode OnFindAssocObject(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, byte[] reference, ref PKCS11ObjectContainer objCont, ref bool addObject, ref P11ObjectDetectedResult result);
		public abstract PKCS11ReturnCode OnAppletHasSpaceAvailable(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, List<IP11CardContentEntry> existingKeyContainers);
		public abstract PKCS11ReturnCode onKeyContainerObjectCreated(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, byte[] associationID, uint keyContainerHandle, byte[] associationReference, out byte[] outAssociationID);
		public abstract PKCS11ReturnCode onCreatePopulatedKeyContainerTemplate(P11TokenDetails tokenDetails, P11ContentEntryKeyDetails keyPairDetails, byte[] associationID, byte[] associationReference, out CK_ATTRIBUTE?[] outPublicKeyTemplate);
		public abstract PKCS11ReturnCode OnCreatePopulatedRSAPublicKeyTemplate(P11TokenDetails tokenDetails, P11ContentEntryKeyDetails keyPairDetails, byte[] associationID, out CK_ATTRIBUTE?[] outPublicKeyTemplate);
		public abstract PKCS11ReturnCode OnCreatePopulatedRSAPrivateKeyTemplate(P11TokenDetails tokenDetails, P11ContentEntryKeyDetails keyPairDetails, byte[] associationID, out CK_ATTRIBUTE?[] outPrivateKeyTemplate);
		public abstract PKCS11ReturnCode OnCreatePopulatedX509CertificateTemplate(byte[] ASN1CertData, byte[] association, out CK_ATTRIBUTE?[] outX509CertTemplate);
		public abstract PKCS11ReturnCode OnBeforeImport(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, IP11CardContentEntry contEntry, byte[] associationReference, ref byte[] assoicationID);
		public abstract PKCS11ReturnCode OnImportCompleted(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, byte[] associationID, byte[] ASN1Data, ref CK_ATTRIBUTE?[] X509CertTemplate);
		public abstract PKCS11ReturnCode OnDeleteAllAssociatedCardContentEntries(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint hSession);
		public abstract PKCS11ReturnCode OnDeleteAssociatedCardContentByAssociationID(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint hSession, byte[] associationID, bool partial);
		public abstract PKCS11ReturnCode OnVerifySmartCardPin(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, CK_USER_TYPE userType, string pinNumber, ref int retries);
		public abstract PKCS11ReturnCode OnChangeUserPinNumber(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, string oldPin, string newPin);
		public abstract PKCS11ReturnCode OnChangeAdminPinNumber(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, string oldAdminPin, string newAdminPin);
		public abstract PKCS11ReturnCode OnUnblockUserPinNumber(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, string adminPin, string newUserPin);

		public CommonReturnCode InitializeProcessor(Dictionary<string, string> initializeArguments)
		{
			wrapper = new PKCS11Wrapper(initializeArguments["P11LibraryPath"]);
			return PKCS11Utilities.PKCS11ReturnCodeToCommonReturnCode(wrapper.C_Initialize(null));
		}

		public CommonReturnCode UninitializeProcessor()
		{
			PKCS11ReturnCode rv = wrapper.C_Finalize(IntPtr.Zero);
			wrapper = null;
			return PKCS11Utilities.PKCS11ReturnCodeToCommonReturnCode(rv);
		}

		public PKCS11ReturnCode AppletHasSpaceAvailable(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, List<IP11CardContentEntry> existingKeyContainers)
		{
			return OnAppletHasSpaceAvailable(wrapper, tokenDetails, existingKeyContainers);
		}

		/// <summary>Creates the container object from the processor's template; its new association ID is the out reference.</summary>
		public PKCS11ReturnCode CreateCyptoKeyContainer(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, byte[] associationID, P11ContentEntryKeyDetails keyPairDetails, byte[] associationReference, List<IP11CardContentEntry> existingKeyContainers, out byte[] outAssociationReference)
		{
			outAssociationReference = null;
			PKCS11ReturnCode rv = onCreatePopulatedKeyContainerTemplate(tokenDetails, keyPairDetails, associationID, associationReference, out CK_ATTRIBUTE?[] template);
			try
			{
				if (rv == PKCS11ReturnCode.CKR_OK && (rv = wrapper.C_CreateObject(session, template, out uint handle)) == PKCS11ReturnCode.CKR_OK)
				{
					rv = onKeyContainerObjectCreated(wrapper, tokenDetails, session, associationID, handle, associationReference, out outAssociationReference);
				}
			}
			finally
			{
				PKCS11CKAUtils.destroyAttributes(ref template);
			}
			return rv;
		}

		/// <summary>Generates an RSA key pair whose templates carry the reference as their association ID.</summary>
		public PKCS11ReturnCode CreateRSAKeyPairAndAssociateWithContentEntry(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, P11ContentEntryKeyDetails keyPairDetails, byte[] associationReference, out uint outPublicKeyHandle, out uint outPrivateKeyHandle)
		{
			outPublicKeyHandle = outPrivateKeyHandle = 0;
			CK_ATTRIBUTE?[] privateTemplate = null;
			PKCS11ReturnCode rv = OnCreatePopulatedRSAPublicKeyTemplate(tokenDetails, keyPairDetails, associationReference, out CK_ATTRIBUTE?[] publicTemplate);
			try
			{
				if (rv == PKCS11ReturnCode.CKR_OK && (rv = OnCreatePopulatedRSAPrivateKeyTemplate(tokenDetails, keyPairDetails, associationReference, out privateTemplate)) == PKCS11ReturnCode.CKR_OK)
				{
					rv = wrapper.C_GenerateKeyPair(session, publicTemplate, privateTemplate, out outPublicKeyHandle, out outPrivateKeyHandle);
				}
			}
			finally
			{
				PKCS11CKAUtils.destroyAttributes(ref publicTemplate);
				PKCS11CKAUtils.destroyAttributes(ref privateTemplate);
			}
			return rv;
		}

		/// <summary>As above, and gives the new public key as a DER SubjectPublicKeyInfo.</summary>
		public PKCS11ReturnCode CreateRSAKeyPairAndAssociateWithContentEntry(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, P11ContentEntryKeyDetails keyPairDetails, byte[] associationReference, out uint outPublicKeyHandle, out uint outPrivateKeyHandle, out byte[] outASN1PublicKey)
		{
			outASN1PublicKey = null;
			PKCS11ReturnCode rv = CreateRSAKeyPairAndAssociateWithContentEntry(wrapper, tokenDetails, session, keyPairDetails, associationReference, out outPublicKeyHandle, out outPrivateKeyHandle);
			PKCS11ObjectContainer publicKey = null;
			CK_ATTRIBUTE?[] wanted = { new CK_ATTRIBUTE() { type = CK_ATTRIBUTE_TYPE.CKA_MODULUS }, new CK_ATTRIBUTE() { type = CK_ATTRIBUTE_TYPE.CKA_PUBLIC_EXPONENT } };
			if (rv == PKCS11ReturnCode.CKR_OK && (rv = PKCS11Utilities.getObjectAttributesByObjectHandle(wrapper, session, outPublicKeyHandle, wanted, ref publicKey)) == PKCS11ReturnCode.CKR_OK)
			{
				if (publicKey.findAttribute(CK_ATTRIBUTE_TYPE.CKA_MODULUS, out CK_ATTRIBUTE? modulus) != PKCS11ReturnCode.CKR_OK
					|| publicKey.findAttribute(CK_ATTRIBUTE_TYPE.CKA_PUBLIC_EXPONENT, out CK_ATTRIBUTE? exponent) != PKCS11ReturnCode.CKR_OK)
				{
					return PKCS11ReturnCode.CKR_ATTRIBUTE_TYPE_INVALID;
				}
				using (RSA rsa = RSA.Create(new RSAParameters()
				{
					Modulus = ConversionUtilities.IntPtrToByteArray(modulus.Value.pValue, (int)modulus.Value.ulValueLen),
					Exponent = ConversionUtilities.IntPtrToByteArray(exponent.Value.pValue, (int)exponent.Value.ulValueLen)
				}))
				{
					outASN1PublicKey = rsa.ExportSubjectPublicKeyInfo();
				}
			}
			return rv;
		}

		public PKCS11ReturnCode DefaultCreatePopulatedX509CertificateTemplate(byte[] ASN1CertData, string commonName, byte[] association, out CK_ATTRIBUTE?[] outX509CertTemplate)
		{
			var template = new CK_ATTRIBUTE?[5];
			PKCS11ReturnCode[] results =
			{
				PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_CLASS, (uint)CK_OBJECT.CKO_CERTIFICATE, out template[0]),
				PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_TOKEN, true, out template[1]),
				PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_LABEL, System.Text.Encoding.UTF8.GetBytes(commonName ?? ""), out template[2]),
				PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_ID, association, out template[3]),
				PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_VALUE, ASN1CertData, out template[4])
			};
			PKCS11ReturnCode rv = results.FirstOrDefault(result => result != PKCS11ReturnCode.CKR_OK);
			if (rv != PKCS11ReturnCode.CKR_OK)
			{
				PKCS11CKAUtils.destroyAttributes(ref template);
			}
			outX509CertTemplate = template;
			return rv;
		}

		/// <summary>
		/// Lists the card's key containers (its data objects) as entries, each with the private key,
		/// public key and certificate that OnFindAssocObject ties to it.
		/// </summary>
		public virtual PKCS11ReturnCode OnSearchForAssociatedCardContentEntries(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, byte[] associationID, P11CONTENTSRCH query, ref List<IP11CardContentEntry> entries)
		{
			entries = new List<IP11CardContentEntry>();
			var objects = new List<PKCS11ObjectContainer>();
			PKCS11ReturnCode rv = FindAllObjects(wrapper, session, objects);
			if (rv != PKCS11ReturnCode.CKR_OK)
			{
				return rv;
			}
			foreach (PKCS11ObjectContainer found in objects.Where(entry => entry.getClassType() == CK_OBJECT.CKO_DATA))
			{
				PKCS11ObjectContainer container = found;
				if (GetAssociationReferenceForContentEntryObject(wrapper, tokenDetails, session, associationID, ref container, out byte[] reference) != PKCS11ReturnCode.CKR_OK)
				{
					continue;
				}
				byte[] label = container.findAttribute(CK_ATTRIBUTE_TYPE.CKA_LABEL, out CK_ATTRIBUTE? labelAttribute) == PKCS11ReturnCode.CKR_OK
					? ConversionUtilities.IntPtrToByteArray(labelAttribute.Value.pValue, (int)labelAttribute.Value.ulValueLen) : new byte[0];
				PKCS11ReturnCode filter = OnFilterAssociationID(wrapper, tokenDetails, label);
				if (filter == PKCS11ReturnCode.CKR_ASSOCIATION_ID_FILTERED
					|| (query.HasFlag(P11CONTENTSRCH.Q_MODIFIABLE) && container.hasAttributeWithValue(CK_ATTRIBUTE_TYPE.CKA_MODIFIABLE, P11ATTRIBVALSRCH.Exact, new byte[] { 0 }, 1) == PKCS11ReturnCode.CKR_OK)
					|| (associationID != null && !(query.HasFlag(P11CONTENTSRCH.Q_PARTIAL) ? label.AsSpan().StartsWith(associationID) : label.AsSpan().SequenceEqual(associationID))))
				{
					continue;
				}
				if (filter != PKCS11ReturnCode.CKR_OK)
				{
					return filter;
				}
				entries.Add(new P11CardContentEntry() { associationID = label, associationReference = reference, containerObject = container });
			}
			foreach (PKCS11ObjectContainer found in objects.Where(entry => entry.getClassType() != CK_OBJECT.CKO_DATA))
			{
				PKCS11ObjectContainer objCont = found;
				IP11CardContentEntry owner = entries.FirstOrDefault(entry =>
				{
					bool addObject = false;
					P11ObjectDetectedResult result = P11ObjectDetectedResult.None;
					OnFindAssocObject(wrapper, tokenDetails, session, (byte[])entry.associationReference, ref objCont, ref addObject, ref result);
					return addObject;
				});
				if (owner == null)
				{
					continue;
				}
				switch (objCont.getClassType())
				{
					case CK_OBJECT.CKO_PRIVATE_KEY:
						owner.privateKeyObject = objCont;
						break;
					case CK_OBJECT.CKO_PUBLIC_KEY:
						owner.publicKeyObject = objCont;
						break;
					case CK_OBJECT.CKO_CERTIFICATE:
						owner.certificateObject = objCont;
						break;
				}
			}
			return entries.Count == 0 ? PKCS11ReturnCode.CKR_CARD_CONTENT_NOT_FOUND : rv;
		}

		/// <summary>Finds every object of the active applet and reads the attributes the search needs.</summary>
		private static PKCS11ReturnCode FindAllObjects(PKCS11Wrapper wrapper, uint session, List<PKCS11ObjectContainer> objects)
		{
			PKCS11ReturnCode rv = wrapper.C_FindObjectsInit(session, new CK_ATTRIBUTE?[0]);
			var handles = new uint[16];
			uint count = 0;
			var found = new List<uint>();
			while (rv == PKCS11ReturnCode.CKR_OK && (rv = wrapper.C_FindObjects(session, handles, (uint)handles.Length, out count)) == PKCS11ReturnCode.CKR_OK && count > 0)
			{
				found.AddRange(handles.Take((int)count));
			}
			if (rv == PKCS11ReturnCode.CKR_OK)
			{
				rv = wrapper.C_FindObjectsFinal(session);
			}
			CK_ATTRIBUTE_TYPE[] types = { CK_ATTRIBUTE_TYPE.CKA_CLASS, CK_ATTRIBUTE_TYPE.CKA_LABEL, CK_ATTRIBUTE_TYPE.CKA_ID, CK_ATTRIBUTE_TYPE.CKA_OBJECT_ID, CK_ATTRIBUTE_TYPE.CKA_MODIFIABLE };
			CK_ATTRIBUTE?[] wanted = types.Select(type => (CK_ATTRIBUTE?)new CK_ATTRIBUTE() { type = type }).ToArray();
			foreach (uint handle in found)
			{
				PKCS11ObjectContainer container = null;
				if (rv == PKCS11ReturnCode.CKR_OK && (rv = PKCS11Utilities.getObjectAttributesByObjectHandle(wrapper, session, handle, wanted, ref container)) == PKCS11ReturnCode.CKR_OK)
				{
					objects.Add(container);
				}
			}
			return rv;
		}
	}
}
