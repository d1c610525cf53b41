/*
 * Exercises the processor's key-pair, certificate and deletion handlers against a card held in
 * memory, reading the results back through the entries the host lists and the object count on the
 * card. Each test builds a host for a named reader, creates key pairs through the processor, and
 * then checks the entries' association IDs, object handles and labels. Certificates are made on
 * the fly as self-signed RSA certificates, so a test can choose the subject and with it the common
 * name the processor reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using HSPKCS11Utils;
using HSPKCS11Wrapper;
using SmartCardInfo;
using Xunit;

namespace OTP11Proc.Tests
{
	public class CardContentTests
	{
		/// <summary>
		/// Key details used for every key pair made straight through
		/// OnProcessCreateAssociatedKeyPair here: a 1024-bit RSA signature pair.
		/// </summary>
		private static readonly P11ContentEntryKeyDetails Signature1024 = new P11ContentEntryKeyDetails() { keyPairType = P11KeyPairType.Signature, keyPairSize = P11KeyPairSize.RSA1024, P11KeyType = P11KeyTypes.RSA };

		/// <summary>
		/// Asserts that the container has a CKA_LABEL and returns its bytes as an ANSI string of
		/// exactly ulValueLen characters, so no terminating zero is needed.
		/// </summary>
		private static string Label(PKCS11ObjectContainer container)
		{
			Assert.Equal(PKCS11ReturnCode.CKR_OK, container.findAttribute(CK_ATTRIBUTE_TYPE.CKA_LABEL, out CK_ATTRIBUTE? label));
			return Marshal.PtrToStringAnsi(label.Value.pValue, (int)label.Value.ulValueLen);
		}

		/// <summary>
		/// Returns the DER bytes of a certificate that signs itself with a new 1024-bit RSA key and
		/// SHA-256, valid from now for one day, for the given subject.
		/// </summary>
		private static byte[] Certificate(string subject)
		{
			using (RSA key = RSA.Create(1024))
			{
				var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
				return request.CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1)).RawData;
			}
		}

		[Fact]
		public void KeyPairIsCreatedInANewContainer()
		{
			// A single call is expected to make both keys and one entry that ties them to a
			// container under the given association ID.
			using (var host = new Host("Content Reader"))
			{
				Assert.Equal(PKCS11ReturnCode.CKR_OK, host.processor.OnProcessCreateAssociatedKeyPair(host.wrapper, host.token, host.session, Encoding.ASCII.GetBytes("Signing"), Signature1024, host.Entries(), out uint publicKey, out uint privateKey));
				Assert.NotEqual(0u, publicKey);
				Assert.NotEqual(0u, privateKey);
				IP11CardContentEntry entry = Assert.Single(host.Entries());
				Assert.Equal("Signing", Encoding.ASCII.GetString(entry.associationID));
				Assert.NotNull(entry.containerObject);
				Assert.Equal(privateKey, entry.privateKeyObject.getObjectHandle());
				Assert.Equal(publicKey, entry.publicKeyObject.getObjectHandle());

				// This overload also hands back the public key as SubjectPublicKeyInfo; importing
				// it must give the 1024 bits that Signature1024 asks for.
				Assert.Equal(PKCS11ReturnCode.CKR_OK, host.processor.OnProcessCreateAssociatedKeyPair(host.wrapper, host.token, host.session, Encoding.ASCII.GetBytes("Exchange"), Signature1024, host.Entries(), out _, out _, out byte[] asn1PublicKey));
				using (RSA rsa = RSA.Create())
				{
					rsa.ImportSubjectPublicKeyInfo(asn1PublicKey, out _);
					Assert.Equal(1024, rsa.KeySize);
				}
			}
		}

		[Fact]
		public void KeyPairIsRefusedWhenTheAppletIsFullOrTheDetailsAreBad()
		{
			// The second argument limits the applet to one key container: after the first pair,
			// the "Exchange" pair is refused, and the card still holds 3 objects (private key,
			// public key and container).
			using (var host = new Host("Content Reader", 1))
			{
				Assert.Equal(PKCS11ReturnCode.CKR_ARGUMENTS_BAD, host.CreateKeyPair("Signing", P11KeyPairType.Unknown));
				// A null association ID is refused with CKR_ARGUMENTS_BAD before anything is
				// written.
				Assert.Equal(PKCS11ReturnCode.CKR_ARGUMENTS_BAD, host.processor.OnProcessCreateAssociatedKeyPair(host.wrapper, host.token, host.session, null, Signature1024, host.Entries(), out _, out _));
				Assert.Equal(PKCS11ReturnCode.CKR_OK, host.CreateKeyPair("Signing", P11KeyPairType.Signature));
				Assert.Equal(PKCS11ReturnCode.CKR_KEY_CONTAINER_LIMIT_REACHED, host.CreateKeyPair("Exchange", P11KeyPairType.KeyExchange));
				Assert.Single(host.Entries());
				Assert.Equal(3u, host.ObjectCount());
			}
		}

		[Fact]
		public void CertificateIsImportedIntoAnEntry()
		{
			using (var host = new Host("Content Reader"))
			{
				host.CreateKeyPair("Signing", P11KeyPairType.Signature);
				IP11CardContentEntry entry = host.Entries()[0];
				byte[] certificate = Certificate("CN=Card User, O=Example");
				// The reference is obtained first and then passed to both OnBeforeImport and the
				// template builder, and OnBeforeImport may change associationID, which is the
				// value then given to OnImportCompleted.
				Assert.Equal(PKCS11ReturnCode.CKR_OK, host.processor.GetAssociationReference(host.wrapper, host.token, host.session, entry.associationID, entry, out byte[] reference));
				byte[] associationID = entry.associationID;
				Assert.Equal(PKCS11ReturnCode.CKR_OK, host.processor.OnBeforeImport(host.wrapper, host.token, host.session, entry, reference, ref associationID));
				Assert.Equal(PKCS11ReturnCode.CKR_OK, host.processor.OnCreatePopulatedX509CertificateTemplate(certificate, reference, out CK_ATTRIBUTE?[] template));
				Assert.Equal(PKCS11ReturnCode.CKR_OK, host.wrapper.C_CreateObject(host.session, template, out _));
				Assert.Equal(PKCS11ReturnCode.CKR_OK, host.processor.OnImportCompleted(host.wrapper, host.token, host.session, associationID, certificate, ref template));
				PKCS11CKAUtils.destroyAttributes(ref template);

				entry = Assert.Single(host.Entries());
				// The certificate's label is expected to come from the subject's CN, while the
				// container keeps the association ID as its label.
				Assert.Equal("Card User", Label(entry.certificateObject));
				Assert.Equal("Signing", Label(entry.containerObject));
			}
		}

		[Fact]
		public void CertificateWithoutACommonNameIsRefused()
		{
			using (var host = new Host("Content Reader"))
			{
				// A subject with no CN is refused before the template is built, so template is
				// null and there is nothing to free.
				Assert.Equal(PKCS11ReturnCode.CKR_DATA_INVALID, host.processor.OnCreatePopulatedX509CertificateTemplate(Certificate("O=Example"), new byte[] { 1 }, out CK_ATTRIBUTE?[] template));
				Assert.Null(template);
			}
		}

		[Fact]
		public void SearchFiltersTempOnPkiOnly()
		{
			using (var host = new Host("Content Reader"))
			{
				Assert.Empty(host.Entries());
				// On the default applet an entry named TEMP is still listed.
				host.CreateKeyPair("TEMP", P11KeyPairType.Signature);
				Assert.Single(host.Entries());

				host.processor.OnSetActiveApplet(host.wrapper, host.token, new AppletInfo() { ID = 2, Name = "PKI" });
				// Switching the applet closes the host's session (see
				// ActiveAppletRefusesAnUnknownAppletAndClosesSessionsOnASwitch), so a new
				// read-write session is needed before creating objects.
				host.session = host.OpenSession(true);
				Assert.Equal(PKCS11ReturnCode.CKR_OK, host.CreateKeyPair("TEMP", P11KeyPairType.Signature));
				Assert.Empty(host.Entries());
			}
		}

		[Fact]
		public void DeleteByAssociationIdLeavesTheOtherEntries()
		{
			using (var host = new Host("Content Reader"))
			{
				host.CreateKeyPair("Signing", P11KeyPairType.Signature);
				host.CreateKeyPair("Exchange", P11KeyPairType.KeyExchange);
				IP11CardContentEntry signing = host.Entries().Single(entry => Encoding.ASCII.GetString(entry.associationID) == "Signing");
				Assert.Equal(PKCS11ReturnCode.CKR_OK, host.processor.GetAssociationReference(host.wrapper, host.token, host.session, signing.associationID, signing, out byte[] reference));
				Assert.Equal(PKCS11ReturnCode.CKR_OK, host.processor.OnCreatePopulatedX509CertificateTemplate(Certificate("CN=Card User"), reference, out CK_ATTRIBUTE?[] template));
				Assert.Equal(PKCS11ReturnCode.CKR_OK, host.wrapper.C_CreateObject(host.session, template, out _));
				PKCS11CKAUtils.destroyAttributes(ref template);
				// Two key pairs of 3 objects each plus one certificate make 7; deleting "Signing"
				// must take away its key pair, container and certificate, leaving the 3 objects of
				// "Exchange".
				Assert.Equal(7u, host.ObjectCount());

				Assert.Equal(PKCS11ReturnCode.CKR_OK, host.processor.OnDeleteAssociatedCardContentByAssociationID(host.wrapper, host.token, host.session, Encoding.ASCII.GetBytes("Signing"), false));
				Assert.Equal(new[] { "Exchange" }, host.Entries().Select(entry => Encoding.ASCII.GetString(entry.associationID)));
				Assert.Equal(3u, host.ObjectCount());

				host.CreateKeyPair("Signing", P11KeyPairType.Signature);
				// With the last argument true, the partial ID "Sig" still removes the re-created
				// "Signing" entry, and "Exchange" is untouched, so the count is back to 3.
				Assert.Equal(PKCS11ReturnCode.CKR_OK, host.processor.OnDeleteAssociatedCardContentByAssociationID(host.wrapper, host.token, host.session, Encoding.ASCII.GetBytes("Sig"), true));
				Assert.Equal(new[] { "Exchange" }, host.Entries().Select(entry => Encoding.ASCII.GetString(entry.associationID)));
				Assert.Equal(3u, host.ObjectCount());
			}
		}

		[Fact]
		public void DeleteAllEmptiesTheCard()
		{
			using (var host = new Host("Content Reader"))
			{
				host.CreateKeyPair("Signing", P11KeyPairType.Signature);
				host.CreateKeyPair("Exchange", P11KeyPairType.KeyExchange);
				Assert.Equal(PKCS11ReturnCode.CKR_OK, host.processor.OnDeleteAllAssociatedCardContentEntries(host.wrapper, host.token, host.session));
				Assert.Empty(host.Entries());
			}
		}

		[Fact]
		public void DeletionNeedsAReadWriteUserSession()
		{
			using (var host = new Host("Content Reader"))
			{
				host.CreateKeyPair("Signing", P11KeyPairType.Signature);
				uint readOnly = host.OpenSession(false);
				// A session opened without read-write is refused with CKR_USER_NOT_LOGGED_IN by
				// both delete handlers, and the entry made earlier remains.
				Assert.Equal(PKCS11ReturnCode.CKR_USER_NOT_LOGGED_IN, host.processor.OnDeleteAllAssociatedCardContentEntries(host.wrapper, host.token, readOnly));
				Assert.Equal(PKCS11ReturnCode.CKR_USER_NOT_LOGGED_IN, host.processor.OnDeleteAssociatedCardContentByAssociationID(host.wrapper, host.token, readOnly, Encoding.ASCII.GetBytes("Signing"), false));
				Assert.Single(host.Entries());
			}
		}
	}
}
