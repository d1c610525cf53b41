using System;
using System.Collections.Generic;
using System.Text;
using HSPKCS11Utils;
using HSPKCS11Wrapper;
using HSSmartCardProcessor;
using OTP11Proc;
using SmartCardInfo;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OTP11Proc.Tests
{
	/// <summary>
	/// The host's part, as tests need it: a stand-in card in a reader, the processor from
	/// PluginHandler, token details for the card and a read-write session logged in as user.
	/// </summary>
	internal sealed class Host : IDisposable
	{
		public const string UserPin = "1234";
		public const string SoPin = "87654321";
		public readonly string reader;
		public readonly uint slotID;
		public readonly P11CSPKeyContainerOberthurProcessor processor;
		public readonly P11TokenDetails token;
		public uint session;

		public Host(string reader, int maxKeyContainers = 4)
		{
			this.reader = reader;
			// Insert gives a fresh slot ID on each call and replaces any card already in this
			// reader, so slotID ties later sessions to this card.
			slotID = StandInCard.Insert(reader, "OT-0001", UserPin, SoPin);
			Assert.Equal(HSUtils.CommonReturnCode.S_OK, PluginHandler.SetupProcessor(Settings(), out SCardProcessorPluginFlags flags));
			processor = (P11CSPKeyContainerOberthurProcessor)PluginHandler.GetProcessorInstance(null, null);
			var applets = new AppletDefinition();
			// The IDs and names match PKCS11OberthurApplets (CSP = 1, PKI = 2), and both applets
			// get the same container limit.
			applets.Applets.Add(new AppletInfo() { ID = 1, Name = "CSP", MaxKeyContainers = maxKeyContainers });
			applets.Applets.Add(new AppletInfo() { ID = 2, Name = "PKI", MaxKeyContainers = maxKeyContainers });
			// The slot description is the reader name padded with spaces to 64 characters, the
			// fixed width PKCS#11 gives that field.
			token = new P11TokenDetails()
			{
				parentSlot = new P11SlotDetails() { slotID = slotID, slotInfo = new CK_SLOT_INFO() { slotDescription = reader.PadRight(64) } },
				cardInfo = new CardInfo() { CardFeatures = new CardFeatures() { ActiveAppletDefinition = applets } }
			};
			session = OpenSession(true);
		}

		public static Dictionary<string, string> Settings()
		{
			return new Dictionary<string, string>() { { "P11LibraryPath", typeof(PKCS11Wrapper).Assembly.Location } };
		}

		public PKCS11Wrapper wrapper => processor.wrapper;

		/// <summary>Opens a session logged in as user, as the host does after each applet switch.</summary>
		public uint OpenSession(bool readWrite)
		{
			Assert.Equal(PKCS11ReturnCode.CKR_OK, wrapper.C_OpenSession(slotID, readWrite, out uint opened));
			Assert.Equal(PKCS11ReturnCode.CKR_OK, wrapper.C_Login(opened, CK_USER_TYPE.CKU_USER, UserPin, (uint)UserPin.Length));
			return opened;
		}

		/// <summary>The card's entries as the host lists them; CKR_CARD_CONTENT_NOT_FOUND lists none.</summary>
		public List<IP11CardContentEntry> Entries()
		{
			List<IP11CardContentEntry> entries = null;
			PKCS11ReturnCode rv = processor.OnSearchForAssociatedCardContentEntries(wrapper, token, session, null, P11CONTENTSRCH.Q_NONE, ref entries);
			Assert.Contains(rv, new[] { PKCS11ReturnCode.CKR_OK, PKCS11ReturnCode.CKR_CARD_CONTENT_NOT_FOUND });
			// Both results must leave a non-null list: CKR_OK with at least one entry,
			// CKR_CARD_CONTENT_NOT_FOUND with an empty one.
			Assert.Equal(rv == PKCS11ReturnCode.CKR_OK, entries.Count > 0);
			return entries;
		}

		/// <summary>How many objects the active applet holds, entries' or not.</summary>
		public uint ObjectCount()
		{
			var objects = new uint[16];
			// An empty template matches every object, whatever its class.
			Assert.Equal(PKCS11ReturnCode.CKR_OK, wrapper.C_FindObjectsInit(session, new CK_ATTRIBUTE?[0]));
			// The count can reach at most 16, the room given for handles.
			Assert.Equal(PKCS11ReturnCode.CKR_OK, wrapper.C_FindObjects(session, objects, (uint)objects.Length, out uint count));
			Assert.Equal(PKCS11ReturnCode.CKR_OK, wrapper.C_FindObjectsFinal(session));
			return count;
		}

		public PKCS11ReturnCode CreateKeyPair(string label, P11KeyPairType type)
		{
			var details = new P11ContentEntryKeyDetails() { keyPairType = type, keyPairSize = P11KeyPairSize.RSA1024, P11KeyType = P11KeyTypes.RSA };
			// The current entries are listed first and passed in; both out results are discarded,
			// so callers see only the return code.
			return processor.OnProcessCreateAssociatedKeyPair(wrapper, token, session, Encoding.ASCII.GetBytes(label), details, Entries(), out _, out _);
		}

		public void Dispose()
		{
			PluginHandler.TearDownProcessor();
			StandInCard.Remove(reader);
		}
	}
}
