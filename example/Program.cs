// The host's part: puts a stand-in card in a reader, loads the plug-in through PluginHandler and
// runs each job once, printing its result code and what came back. Exits 1 when a step that
// should succeed does not.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using HSPKCS11Utils;
using HSPKCS11Wrapper;
using HSSmartCardProcessor;
using NLog;
using OTP11Proc;
using SmartCardInfo;

namespace Example
{
	/// <summary>
	/// Runs the plug-in's hooks in one fixed order against one card and counts in failures every
	/// step whose code differs from the one it should give; Main returns 0 only when that count is
	/// still 0 at the end.
	/// </summary>
	public static class Program
	{
		private const string Reader = "Example Reader 0";
		private static int failures;

		/// <summary>
		/// Prints name, code and result in padded columns and adds a failure when rv is not
		/// expected. A step that should fail passes its error code as expected, so a wrong PIN
		/// giving CKR_PIN_INCORRECT counts as success there and CKR_OK counts as a failure.
		/// </summary>
		private static void Step(string name, PKCS11ReturnCode rv, string result = "", PKCS11ReturnCode expected = PKCS11ReturnCode.CKR_OK)
		{
			Console.WriteLine("{0,-28} {1,-28} {2}", name, rv, result);
			if (rv != expected)
			{
				failures++;
			}
		}

		/// <summary>
		/// Each entry becomes its association ID read as ASCII plus one tag per object tied to it,
		/// joined by "; ": an entry 'Signing' with a private key and a certificate gives "Signing
		/// +private key +certificate". An empty list gives an empty string.
		/// </summary>
		private static string Describe(List<IP11CardContentEntry> entries)
		{
			return string.Join("; ", entries.Select(entry => Encoding.ASCII.GetString(entry.associationID)
				+ (entry.privateKeyObject != null ? " +private key" : "")
				+ (entry.publicKeyObject != null ? " +public key" : "")
				+ (entry.certificateObject != null ? " +certificate" : "")));
		}

		public static int Main()
		{
			// Sends messages of Info level and above from every logger to the console, so the
			// plug-in's log lines appear among the step lines.
			LogManager.Setup().LoadConfiguration(builder => builder.ForLogger().FilterMinLevel(LogLevel.Info).WriteToConsole());
			// The returned slot ID is the one the token details and C_OpenSession use below; later
			// steps expect 1234 to pass as the user PIN and 87654321 as the admin PIN.
			uint slotID = StandInCard.Insert(Reader, "OT-0001", "1234", "87654321");

			// P11LibraryPath is the key InitializeProcessor looks up; here it names the assembly
			// that holds PKCS11Wrapper.
			var settings = new Dictionary<string, string>() { { "P11LibraryPath", typeof(PKCS11Wrapper).Assembly.Location } };
			// The setup code is only printed, never passed to Step, so it does not add to
			// failures.
			Console.WriteLine("SetupProcessor               {0} {1}", PluginHandler.SetupProcessor(settings, out SCardProcessorPluginFlags flags), flags);
			// The direct cast throws if the instance has another type; a null instance passes the
			// cast and ends the run with exit code 1 before any step.
			var processor = (P11CSPKeyContainerOberthurProcessor)PluginHandler.GetProcessorInstance(null, null);
			if (processor == null)
			{
				return 1;
			}
			PKCS11Wrapper wrapper = processor.wrapper;
			var applets = new AppletDefinition();
			applets.Applets.Add(new AppletInfo() { ID = 1, Name = "CSP", MaxKeyContainers = 4 });
			applets.Applets.Add(new AppletInfo() { ID = 2, Name = "PKI", MaxKeyContainers = 4 });
			// The reader name is padded with blanks to 64 characters, the fixed width of a PKCS#11
			// slot description.
			var token = new P11TokenDetails()
			{
				parentSlot = new P11SlotDetails() { slotID = slotID, slotInfo = new CK_SLOT_INFO() { slotDescription = Reader.PadRight(64) } },
				cardInfo = new CardInfo() { CardFeatures = new CardFeatures() { ActiveAppletDefinition = applets } }
			};
			uint session = 0;
			// The lambda writes each new handle into the captured session, so every call replaces
			// the handle all later steps use; login with 1234 (length 4) runs only when the open
			// succeeded, otherwise the open's code is returned.
			Func<PKCS11ReturnCode> openSession = () =>
			{
				PKCS11ReturnCode rv = wrapper.C_OpenSession(slotID, true, out session);
				return rv != PKCS11ReturnCode.CKR_OK ? rv : wrapper.C_Login(session, CK_USER_TYPE.CKU_USER, "1234", 4);
			};
			Step("Open session, log in", openSession());

			Step("Serial number", processor.OnGetSerialNumber(wrapper, token, session, out string serial), serial);

			// Switches to PKI and then back to CSP, so CSP is active for every step after the
			// loop; a new session is opened after each switch before the active applet is read
			// back.
			foreach (IAppletInfo applet in new[] { applets.Applets[1], applets.Applets[0] })
			{
				Step("Set active applet", processor.OnSetActiveApplet(wrapper, token, applet), applet.Name);
				Step("Open session, log in", openSession());
				Step("Get active applet", processor.OnGetActiveApplet(wrapper, token, out IAppletInfo active), active?.Name);
			}

			List<IP11CardContentEntry> entries = null;
			// Its code is not checked; only the list it leaves in entries is used, passed on as
			// the existing key containers.
			processor.OnSearchForAssociatedCardContentEntries(wrapper, token, session, null, P11CONTENTSRCH.Q_NONE, ref entries);
			var signature = new P11ContentEntryKeyDetails() { keyPairType = P11KeyPairType.Signature, keyPairSize = P11KeyPairSize.RSA2048, P11KeyType = P11KeyTypes.RSA };
			// The ?.Length keeps a null ASN.1 key from throwing; the length then prints as empty.
			Step("Create key pair 'Signing'", processor.OnProcessCreateAssociatedKeyPair(wrapper, token, session, Encoding.ASCII.GetBytes("Signing"), signature, entries, out uint publicKey, out uint privateKey, out byte[] asn1PublicKey),
				"public " + publicKey + ", private " + privateKey + ", ASN.1 public key " + asn1PublicKey?.Length + " bytes");
			// Searches again so the list given for 'Exchange' includes the 'Signing' container
			// created just above.
			processor.OnSearchForAssociatedCardContentEntries(wrapper, token, session, null, P11CONTENTSRCH.Q_NONE, ref entries);
			var exchange = new P11ContentEntryKeyDetails() { keyPairType = P11KeyPairType.KeyExchange, keyPairSize = P11KeyPairSize.RSA1024, P11KeyType = P11KeyTypes.RSA };
			Step("Create key pair 'Exchange'", processor.OnProcessCreateAssociatedKeyPair(wrapper, token, session, Encoding.ASCII.GetBytes("Exchange"), exchange, entries, out publicKey, out privateKey),
				"public " + publicKey + ", private " + privateKey);

			byte[] certificate;
			// The certificate is self-signed with a fresh software key, not the card's key pair;
			// only its DER bytes are kept, valid from now for one year.
			using (RSA key = RSA.Create(2048))
			{
				var request = new CertificateRequest("CN=Card User", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
				certificate = request.CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddYears(1)).RawData;
			}
			processor.OnSearchForAssociatedCardContentEntries(wrapper, token, session, Encoding.ASCII.GetBytes("Signing"), P11CONTENTSRCH.Q_EXACT, ref entries);
			// First throws when the exact search found nothing, ending the run with an exception
			// instead of exit code 1.
			IP11CardContentEntry signing = entries.First();
			processor.GetAssociationReference(wrapper, token, session, signing.associationID, signing, out byte[] reference);
			byte[] associationID = signing.associationID;
			// The codes of GetAssociationReference and OnBeforeImport are not checked;
			// OnBeforeImport may replace associationID through ref, and the replaced value is what
			// OnImportCompleted receives.
			processor.OnBeforeImport(wrapper, token, session, signing, reference, ref associationID);
			PKCS11ReturnCode imported = processor.OnCreatePopulatedX509CertificateTemplate(certificate, reference, out CK_ATTRIBUTE?[] template);
			// C_CreateObject runs only when the template was built, and OnImportCompleted only
			// when the object was created, so imported keeps the first code that failed.
			if (imported == PKCS11ReturnCode.CKR_OK && (imported = wrapper.C_CreateObject(session, template, out _)) == PKCS11ReturnCode.CKR_OK)
			{
				imported = processor.OnImportCompleted(wrapper, token, session, associationID, certificate, ref template);
			}
			// Frees the template's attribute memory on every path, also when building or creating
			// failed.
			PKCS11CKAUtils.destroyAttributes(ref template);
			Step("Import certificate", imported, "CN=Card User into 'Signing'");

			// Arguments are evaluated left to right, so the search has refilled entries before
			// Describe reads it.
			Step("List entries", processor.OnSearchForAssociatedCardContentEntries(wrapper, token, session, null, P11CONTENTSRCH.Q_NONE, ref entries), Describe(entries));

			int retries = 0;
			// retries goes by ref and the result text is built after the call returns, so it shows
			// the count the verify left.
			Step("Verify user PIN", processor.OnVerifySmartCardPin(wrapper, token, session, CK_USER_TYPE.CKU_USER, "1234", ref retries), "tries left " + retries);
			Step("Verify a wrong user PIN", processor.OnVerifySmartCardPin(wrapper, token, session, CK_USER_TYPE.CKU_USER, "0000", ref retries), "tries left " + retries, PKCS11ReturnCode.CKR_PIN_INCORRECT);
			Step("Change user PIN", processor.OnChangeUserPinNumber(wrapper, token, session, "1234", "5678"), "1234 -> 5678");
			Step("Change admin PIN", processor.OnChangeAdminPinNumber(wrapper, token, session, "87654321", "11223344"), "87654321 -> 11223344");
			// Each PIN step uses what the one before set: the unblock takes the admin PIN just
			// changed to 11223344, and the next verify must use 2468, the user PIN the unblock
			// set, not 5678.
			Step("Unblock user PIN", processor.OnUnblockUserPinNumber(wrapper, token, session, "11223344", "2468"), "new user PIN 2468");
			Step("Verify user PIN", processor.OnVerifySmartCardPin(wrapper, token, session, CK_USER_TYPE.CKU_USER, "2468", ref retries), "tries left " + retries);

			// false asks for the exact association ID, so the listing after it is expected to keep
			// 'Exchange'.
			Step("Delete 'Signing'", processor.OnDeleteAssociatedCardContentByAssociationID(wrapper, token, session, Encoding.ASCII.GetBytes("Signing"), false));
			Step("List entries", processor.OnSearchForAssociatedCardContentEntries(wrapper, token, session, null, P11CONTENTSRCH.Q_NONE, ref entries), Describe(entries));
			Step("Delete all", processor.OnDeleteAllAssociatedCardContentEntries(wrapper, token, session));
			// After deleting everything the search should find nothing, so
			// CKR_CARD_CONTENT_NOT_FOUND counts as success here and CKR_OK as a failure.
			Step("List entries", processor.OnSearchForAssociatedCardContentEntries(wrapper, token, session, null, P11CONTENTSRCH.Q_NONE, ref entries), "none", PKCS11ReturnCode.CKR_CARD_CONTENT_NOT_FOUND);

			// The teardown code is printed but not counted.
			Console.WriteLine("TearDownProcessor            {0}", PluginHandler.TearDownProcessor());
			StandInCard.Remove(Reader);
			Console.WriteLine(failures == 0 ? "Every step gave the code it should." : failures + " step(s) did not give the code they should.");
			return failures == 0 ? 0 : 1;
		}
	}
}
