/*
 * Drives the processor's serial number, active applet and PIN handlers against cards in named
 * readers held in memory. PIN tests count the retries the processor reports after each verify, and
 * check that the change, unblock and verify handlers work together on the same PINs, each test
 * starting from a fresh host with the host's user and SO PINs.
 */
using HSPKCS11Wrapper;
using SmartCardInfo;
using Xunit;

namespace OTP11Proc.Tests
{
	public class ReaderAndPinTests
	{
		[Fact]
		public void SerialNumberIsReadFromTheCardInTheReader()
		{
			using (var host = new Host("Serial Reader"))
			{
				Assert.Equal(PKCS11ReturnCode.CKR_OK, host.processor.OnGetSerialNumber(host.wrapper, host.token, host.session, out string serial));
				// The expected serial is the one given to the card placed in the "Serial Reader".
				Assert.Equal("OT-0001", serial);
			}
		}

		[Fact]
		public void SerialNumberNeedsASessionAndACard()
		{
			using (var host = new Host("Serial Reader"))
			{
				Assert.Equal(PKCS11ReturnCode.CKR_SESSION_HANDLE_INVALID, host.processor.OnGetSerialNumber(host.wrapper, host.token, 0, out _));
				// Removing the card while the session stays open must give CKR_TOKEN_NOT_PRESENT
				// and leave serial null.
				StandInCard.Remove(host.reader);
				Assert.Equal(PKCS11ReturnCode.CKR_TOKEN_NOT_PRESENT, host.processor.OnGetSerialNumber(host.wrapper, host.token, host.session, out string serial));
				Assert.Null(serial);
			}
		}

		[Fact]
		public void ActiveAppletSwitchesBetweenCspAndPki()
		{
			using (var host = new Host("Applet Reader"))
			{
				var applets = host.token.cardInfo.CardFeatures.ActiveAppletDefinition.Applets;
				Assert.Equal(PKCS11ReturnCode.CKR_OK, host.processor.OnGetActiveApplet(host.wrapper, host.token, out IAppletInfo active));
				// A fresh host starts on the applet with ID 1.
				Assert.Equal(1, active.ID);
				// Switches to ID 2 and then back to ID 1, so both directions of the switch are
				// checked.
				foreach (int id in new[] { 2, 1 })
				{
					Assert.Equal(PKCS11ReturnCode.CKR_OK, host.processor.OnSetActiveApplet(host.wrapper, host.token, applets.Find(applet => applet.ID == id)));
					Assert.Equal(PKCS11ReturnCode.CKR_OK, host.processor.OnGetActiveApplet(host.wrapper, host.token, out active));
					Assert.Equal(id, active.ID);
				}
			}
		}

		[Fact]
		public void ActiveAppletRefusesAnUnknownAppletAndClosesSessionsOnASwitch()
		{
			using (var host = new Host("Applet Reader"))
			{
				var unknown = new AppletInfo() { ID = 3, Name = "OTHER" };
				// An applet with ID 3 is not among the card's applets and is refused, and the
				// existing session still answers afterwards.
				Assert.Equal(PKCS11ReturnCode.CKR_DATA_INVALID, host.processor.OnSetActiveApplet(host.wrapper, host.token, unknown));
				var info = new CK_SESSION_INFO();
				Assert.Equal(PKCS11ReturnCode.CKR_OK, host.wrapper.C_GetSessionInfo(host.session, ref info));

				Assert.Equal(PKCS11ReturnCode.CKR_OK, host.processor.OnSetActiveApplet(host.wrapper, host.token, new AppletInfo() { ID = 2, Name = "PKI" }));
				Assert.Equal(PKCS11ReturnCode.CKR_SESSION_HANDLE_INVALID, host.wrapper.C_GetSessionInfo(host.session, ref info));
				Assert.Equal(PKCS11ReturnCode.CKR_OK, host.wrapper.C_GetSessionInfo(host.OpenSession(true), ref info));
				// The new session opened after the switch is expected to report a logged-in
				// read-write user state.
				Assert.Equal(CK_STATE.CKS_RW_USER_FUNCTIONS, info.state);
			}
		}

		[Fact]
		public void VerifyPinAcceptsTheRightPin()
		{
			using (var host = new Host("Pin Reader"))
			{
				int retries = 0;
				Assert.Equal(PKCS11ReturnCode.CKR_OK, host.processor.OnVerifySmartCardPin(host.wrapper, host.token, host.session, CK_USER_TYPE.CKU_USER, Host.UserPin, ref retries));
				// After a correct PIN the reported retries are expected to be 3, which the
				// wrong-PIN test counts down from.
				Assert.Equal(3, retries);
			}
		}

		[Fact]
		public void VerifyPinCountsWrongPinsAndBlocks()
		{
			using (var host = new Host("Pin Reader"))
			{
				int retries = 0;
				// An empty PIN is refused as a bad argument, and the retries are reported as -1.
				Assert.Equal(PKCS11ReturnCode.CKR_ARGUMENTS_BAD, host.processor.OnVerifySmartCardPin(host.wrapper, host.token, host.session, CK_USER_TYPE.CKU_USER, "", ref retries));
				Assert.Equal(-1, retries);
				// Trying the user PIN as the SO PIN fails, and the correct SO PIN then succeeds;
				// the user PIN's counter is still at 3 afterwards, as the loop below shows.
				Assert.Equal(PKCS11ReturnCode.CKR_PIN_INCORRECT, host.processor.OnVerifySmartCardPin(host.wrapper, host.token, host.session, CK_USER_TYPE.CKU_SO, Host.UserPin, ref retries));
				Assert.Equal(PKCS11ReturnCode.CKR_OK, host.processor.OnVerifySmartCardPin(host.wrapper, host.token, host.session, CK_USER_TYPE.CKU_SO, Host.SoPin, ref retries));
				// Each wrong user PIN lowers the count by one: 2, then 1, then 0.
				foreach (int left in new[] { 2, 1, 0 })
				{
					Assert.Equal(PKCS11ReturnCode.CKR_PIN_INCORRECT, host.processor.OnVerifySmartCardPin(host.wrapper, host.token, host.session, CK_USER_TYPE.CKU_USER, "0000", ref retries));
					Assert.Equal(left, retries);
				}
				// Once the count is 0, even the right user PIN gives CKR_PIN_LOCKED.
				Assert.Equal(PKCS11ReturnCode.CKR_PIN_LOCKED, host.processor.OnVerifySmartCardPin(host.wrapper, host.token, host.session, CK_USER_TYPE.CKU_USER, Host.UserPin, ref retries));
			}
		}

		[Fact]
		public void ChangeUserPinThroughTheSession()
		{
			using (var host = new Host("Pin Reader"))
			{
				int retries = 0;
				Assert.Equal(PKCS11ReturnCode.CKR_OK, host.processor.OnChangeUserPinNumber(host.wrapper, host.token, host.session, Host.UserPin, "5678"));
				Assert.Equal(PKCS11ReturnCode.CKR_OK, host.processor.OnVerifySmartCardPin(host.wrapper, host.token, host.session, CK_USER_TYPE.CKU_USER, "5678", ref retries));
			}
		}

		[Fact]
		public void ChangeAdminPinNeedsTheOldSoPin()
		{
			using (var host = new Host("Pin Reader"))
			{
				int retries = 0;
				Assert.Equal(PKCS11ReturnCode.CKR_OK, host.processor.OnChangeAdminPinNumber(host.wrapper, host.token, host.session, Host.SoPin, "11223344"));
				Assert.Equal(PKCS11ReturnCode.CKR_OK, host.processor.OnVerifySmartCardPin(host.wrapper, host.token, host.session, CK_USER_TYPE.CKU_SO, "11223344", ref retries));
			}
		}

		[Fact]
		public void UnblockUserPinWithTheSoPin()
		{
			using (var host = new Host("Pin Reader"))
			{
				int retries = 0;
				for (int i = 0; i < 3; i++)
				{
					host.processor.OnVerifySmartCardPin(host.wrapper, host.token, host.session, CK_USER_TYPE.CKU_USER, "0000", ref retries);
				}
				Assert.Equal(PKCS11ReturnCode.CKR_PIN_LOCKED, host.processor.OnVerifySmartCardPin(host.wrapper, host.token, host.session, CK_USER_TYPE.CKU_USER, Host.UserPin, ref retries));
				// The SO PIN unblocks the user PIN and sets it to "4321", which verifies straight
				// away.
				Assert.Equal(PKCS11ReturnCode.CKR_OK, host.processor.OnUnblockUserPinNumber(host.wrapper, host.token, host.session, Host.SoPin, "4321"));
				Assert.Equal(PKCS11ReturnCode.CKR_OK, host.processor.OnVerifySmartCardPin(host.wrapper, host.token, host.session, CK_USER_TYPE.CKU_USER, "4321", ref retries));
			}
		}

		[Fact]
		public void PinChangesRefuseAWrongPin()
		{
			using (var host = new Host("Pin Reader"))
			{
				int retries = 0;
				// Each change or unblock with a wrong old PIN is refused, and the verifies below
				// show that neither the user nor the SO PIN was changed.
				Assert.Equal(PKCS11ReturnCode.CKR_PIN_INCORRECT, host.processor.OnChangeUserPinNumber(host.wrapper, host.token, host.session, "0000", "5678"));
				Assert.Equal(PKCS11ReturnCode.CKR_PIN_INCORRECT, host.processor.OnChangeAdminPinNumber(host.wrapper, host.token, host.session, "00000000", "11223344"));
				Assert.Equal(PKCS11ReturnCode.CKR_PIN_INCORRECT, host.processor.OnUnblockUserPinNumber(host.wrapper, host.token, host.session, "00000000", "4321"));
				Assert.Equal(PKCS11ReturnCode.CKR_OK, host.processor.OnVerifySmartCardPin(host.wrapper, host.token, host.session, CK_USER_TYPE.CKU_USER, Host.UserPin, ref retries));
				Assert.Equal(PKCS11ReturnCode.CKR_PIN_INCORRECT, host.processor.OnVerifySmartCardPin(host.wrapper, host.token, host.session, CK_USER_TYPE.CKU_SO, "11223344", ref retries));
			}
		}
	}
}
