// Plain in-memory stand-in for the Oberthur smart card, a device that is not here. One card per
// reader name, shared by PKCS11Wrapper (the card's PKCS#11 library) and OberthurAPDU (its reader).
// Static state: tests use their own reader names, or run serially.
using System;
using System.Collections.Generic;
using HSWinSCard;
using Attributes = System.Collections.Generic.Dictionary<HSPKCS11Wrapper.CK_ATTRIBUTE_TYPE, byte[]>;

namespace HSPKCS11Wrapper
{
	public class StandInCard
	{
		public class Pin
		{
			public const int MaxTries = 3;
			public string Value;
			public int Tries = MaxTries;

			public Pin(string value)
			{
				Value = value;
			}

			/// <summary>A right PIN resets the tries; a wrong one lowers them, and none left blocks the PIN.</summary>
			public SCardFunctionReturnCodes Verify(string pin)
			{
				if (Tries == 0)
				{
					return SCardFunctionReturnCodes.SCARD_W_CHV_BLOCKED;
				}
				if (pin != Value)
				{
					Tries--;
					return SCardFunctionReturnCodes.SCARD_W_WRONG_CHV;
				}
				Tries = MaxTries;
				return SCardFunctionReturnCodes.SCARD_S_SUCCESS;
			}
		}

		private static readonly Dictionary<string, StandInCard> readers = new Dictionary<string, StandInCard>();
		private static uint lastSlotID;

		public readonly uint slotID;
		public readonly string serialNumber;
		public readonly Pin userPin;
		public readonly Pin soPin;
		private readonly Dictionary<string, Dictionary<uint, Attributes>> applets = new Dictionary<string, Dictionary<uint, Attributes>>();
		private uint lastHandle;
		private uint lastObjectID;

		private StandInCard(uint slotID, string serialNumber, string userPin, string soPin)
		{
			this.slotID = slotID;
			this.serialNumber = serialNumber;
			this.userPin = new Pin(userPin);
			this.soPin = new Pin(soPin);
		}

		/// <summary>Puts a new card in the named reader, replacing any card there; returns its slot ID.</summary>
		public static uint Insert(string readerName, string serialNumber, string userPin, string soPin)
		{
			lock (readers)
			{
				readers[readerName] = new StandInCard(++lastSlotID, serialNumber, userPin, soPin);
				return lastSlotID;
			}
		}

		public static void Remove(string readerName)
		{
			lock (readers)
			{
				readers.Remove(readerName);
			}
		}

		public static StandInCard ByReader(string readerName)
		{
			lock (readers)
			{
				return readerName != null && readers.TryGetValue(readerName, out StandInCard card) ? card : null;
			}
		}

		public static StandInCard BySlot(uint slotID)
		{
			lock (readers)
			{
				foreach (StandInCard card in readers.Values)
				{
					if (card.slotID == slotID)
					{
						return card;
					}
				}
				return null;
			}
		}

		/// <summary>The objects of the named applet, by handle.</summary>
		public Dictionary<uint, Attributes> Objects(string applet)
		{
			if (!applets.TryGetValue(applet, out Dictionary<uint, Attributes> objects))
			{
				applets[applet] = objects = new Dictionary<uint, Attributes>();
			}
			return objects;
		}

		/// <summary>Stores an object in the named applet. A data object with no CKA_OBJECT_ID gets a card-unique one.</summary>
		public uint Add(string applet, Attributes attributes)
		{
			if (attributes.TryGetValue(CK_ATTRIBUTE_TYPE.CKA_CLASS, out byte[] type) && BitConverter.ToUInt32(type) == (uint)CK_OBJECT.CKO_DATA
				&& !attributes.ContainsKey(CK_ATTRIBUTE_TYPE.CKA_OBJECT_ID))
			{
				attributes[CK_ATTRIBUTE_TYPE.CKA_OBJECT_ID] = BitConverter.GetBytes(++lastObjectID);
			}
			Objects(applet)[++lastHandle] = attributes;
			return lastHandle;
		}
	}
}
