// Replaces the SDK's reader-side types (HSWinSCard, HSISO7816, HSSCardISO7816, HSSmartCardProcessor).
// OberthurAPDU is the reader side of the in-memory card stand-in (StandInCard): no reader or APDU is used.
using HSPKCS11Wrapper;

namespace HSWinSCard
{
	public enum SCardFunctionReturnCodes : uint
	{
		SCARD_S_SUCCESS = 0,
		SCARD_E_UNKNOWN_READER = 0x80100009,
		SCARD_W_WRONG_CHV = 0x8010006B,
		SCARD_W_CHV_BLOCKED = 0x8010006C
	}
}

namespace HSISO7816
{
	public static class RetDataObjects
	{
	}

	public enum APDUPIN
	{
		UserPin,
		AdminPin
	}
}

namespace HSSmartCardProcessor
{
	[System.Flags]
	public enum SCardProcessorPluginFlags
	{
		SingleInstance = 1
	}
}

namespace HSSCardISO7816
{
	using HSISO7816;
	using HSWinSCard;

	/// <summary>Reaches the card in the named reader; the admin PIN is the card's SO PIN.</summary>
	public class OberthurAPDU
	{
		public SCardFunctionReturnCodes GetSerialNumber(string readerName, out string serialNumber)
		{
			StandInCard card = StandInCard.ByReader(readerName);
			serialNumber = card?.serialNumber;
			return card == null ? SCardFunctionReturnCodes.SCARD_E_UNKNOWN_READER : SCardFunctionReturnCodes.SCARD_S_SUCCESS;
		}

		/// <summary>Sets retries to the tries left after a right or a wrong PIN.</summary>
		public SCardFunctionReturnCodes VerifyPin(string readerName, APDUPIN pinType, string pin, ref int retries)
		{
			StandInCard card = StandInCard.ByReader(readerName);
			if (card == null)
			{
				return SCardFunctionReturnCodes.SCARD_E_UNKNOWN_READER;
			}
			StandInCard.Pin cardPin = pinType == APDUPIN.AdminPin ? card.soPin : card.userPin;
			SCardFunctionReturnCodes rv = cardPin.Verify(pin);
			if (rv != SCardFunctionReturnCodes.SCARD_W_CHV_BLOCKED)
			{
				retries = cardPin.Tries;
			}
			return rv;
		}

		public SCardFunctionReturnCodes ChangeAdminPin(string readerName, string oldAdminPin, string newAdminPin)
		{
			StandInCard card = StandInCard.ByReader(readerName);
			SCardFunctionReturnCodes rv = card == null ? SCardFunctionReturnCodes.SCARD_E_UNKNOWN_READER : card.soPin.Verify(oldAdminPin);
			if (rv == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
			{
				card.soPin.Value = newAdminPin;
			}
			return rv;
		}

		/// <summary>Needs the SO PIN; sets the user PIN and resets its tries.</summary>
		public SCardFunctionReturnCodes UnblockUserPin(string readerName, string adminPin, string newUserPin)
		{
			StandInCard card = StandInCard.ByReader(readerName);
			SCardFunctionReturnCodes rv = card == null ? SCardFunctionReturnCodes.SCARD_E_UNKNOWN_READER : card.soPin.Verify(adminPin);
			if (rv == SCardFunctionReturnCodes.SCARD_S_SUCCESS)
			{
				card.userPin.Value = newUserPin;
				card.userPin.Tries = StandInCard.Pin.MaxTries;
			}
			return rv;
		}
	}
}
