using HSUtils;

namespace OTP11Proc
{
	/// <summary>
	/// The card's applets; each number is the applet's ID in the card's applet definition
	/// (IAppletInfo.ID), each string value its name as passed to C_Initialize.
	/// </summary>
	public enum PKCS11OberthurApplets
	{
		Undefined = 0,
		[StringValue("CSP")]
		CSP = 1,
		[StringValue("PKI")]
		PKI = 2
	}
}
