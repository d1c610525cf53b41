/*
 * Adapts a generic PKCS#11 key-container processor to Oberthur cards that carry two applets, CSP
 * and PKI, by overriding its hooks. The active applet travels through the Cryptoki initialize
 * arguments: SetActiveApplet restarts the wrapper with the applet's string value in pReserved, and
 * GetActiveApplet and OnGetActiveApplet read pReserved back from
 * wrapper.cryptokiInitializeArguments, falling back to CSP. Key-pair creation runs a capacity
 * check, creates a data object that serves as the key container, then generates an RSA pair tied
 * to it through the template builders further down. PIN verification, serial reads, admin-PIN
 * change and unblock go to the card as Oberthur APDUs addressed by the slot description, while the
 * user-PIN change goes through C_SetPIN. Most methods catch their own exceptions, log them and
 * return a PKCS11ReturnCode instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Security.Cryptography.X509Certificates;
using static HSPKCS11Wrapper.PKCS11CKAUtils;
using static HSPKCS11Wrapper.PKCS11Wrapper;
using static HSUtils.ConversionUtilities;
using static HSPKCS11Utils.PKCS11Utilities;
using static HSPKCS11Utils.Utilities;
using static HSPKCS11Wrapper.PKCS11Constants;
using static HSISO7816.RetDataObjects;
using static HSUtils.HSErrorCodeHelpers;
using static HSUtils.Utilities;
using static HSUtils.StringValueExtension;
using static System.BitConverter;

using SmartCardInfo;
using HSPKCS11Wrapper;
using HSPKCS11Utils;
using HSSCardISO7816;
using HSISO7816;
using HSWinSCard;
using NLog;


namespace OTP11Proc
{
    /// <summary>
    /// Holds no instance state; its only field is the static fallback container limit, and
    /// everything else arrives as arguments or lives in the wrapper.
    /// </summary>
    public class P11CSPKeyContainerOberthurProcessor : P11CSPKeyContainerProcessor
    {
        public P11CSPKeyContainerOberthurProcessor() : base()
        {
        }

        /// <summary>
        /// Turns an association ID into printable text for log and warning messages. A non-empty
        /// array is decoded as ASCII, so bytes above 0x7F come out as '?' rather than failing. An
        /// empty array is forced into the catch and rendered through ByteArrayToHexString instead.
        /// A null array makes GetString throw ArgumentNullException, which lands in the same catch
        /// and gives "Indeterminable".
        /// </summary>
        public override string AssociationIDString(byte[] associationID)
        {
            string assocIDStr = "Unkown";

            try
            {
                // Only the empty case is rejected explicitly; null is left to GetString, whose
                // exception reaches the same catch.
                if (associationID != null && associationID.Length == 0)
                {
                    throw new Exception("invalid argument");
                }

                assocIDStr = ASCIIEncoding.ASCII.GetString(associationID);
            }
            catch (Exception)
            {
                // Separates the two failure inputs: a non-null array falls back to hex text, null
                // to a fixed marker.
                if (associationID != null)
                {
                    assocIDStr = ByteArrayToHexString(associationID, "");
                }
                else
                {
                    assocIDStr = "Indeterminable";
                }
            }

            return (assocIDStr);
        }


        /// <summary>
        /// Resolves the card's applet entry for the applet named in the stored initialize
        /// arguments, matching by numeric ID in the card's active applet definition. Only the CSP
        /// and PKI names are recognised; a missing name selects CSP, and an unknown name or an
        /// applet the card does not list also falls back to CSP. The call fails only when even CSP
        /// is absent or an argument is null. Unlike GetActiveApplet, this returns the card's
        /// IAppletInfo entry, not just the enum value.
        /// </summary>
        public override PKCS11ReturnCode OnGetActiveApplet(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, out IAppletInfo outAppletInfo)
        {
            PKCS11ReturnCode pkcsRetVal = PKCS11ReturnCode.CKR_OK;
            IAppletInfo appletInfo = null;

            try
            {
                if (wrapper == null)
                {
                    throw new PKCS11Exception("PKCS11 Wrapper Object is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                if (tokenDetails == null)
                {
                    throw new PKCS11Exception("tokenDetails argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                // These are the arguments held by the wrapper; pReserved, when non-zero, is read
                // as an ANSI applet name.
                var initArgs = wrapper.cryptokiInitializeArguments;

                if (initArgs != null)
                {
                    // Any exception in this block, including those thrown just below for an
                    // unknown name or an applet missing from the card, is absorbed by the inner
                    // catch, which logs a warning and falls back to the CSP entry.
                    try
                    {
                        if (initArgs.pReserved != IntPtr.Zero)
                        {
                            var name = string.Empty;
                            int apltID = (int)PKCS11OberthurApplets.Undefined;

                            name = Marshal.PtrToStringAnsi(initArgs.pReserved);

                            // Names are compared exactly and case-sensitively with each enum
                            // member's string value. Example: a pReserved string equal to PKI's
                            // string value selects the PKI ID; any other text throws, and the
                            // inner catch then looks up CSP instead.
                            if (name == PKCS11OberthurApplets.CSP.ToStringValue())
                            {
                                apltID = (int)PKCS11OberthurApplets.CSP;
                            }
                            else if (name == PKCS11OberthurApplets.PKI.ToStringValue())
                            {
                                apltID = (int)PKCS11OberthurApplets.PKI;
                            }
                            else
                            {
                                throw new PKCS11Exception("Unable to determine applet ID for applet name '" + name + "'", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                            }

                            // Looks the applet up by numeric ID in the card's active applet
                            // definition; null here means the card lists no such applet.
                            appletInfo = tokenDetails.cardInfo.CardFeatures.ActiveAppletDefinition.Applets.Find(entry => entry.ID == apltID);

                            if (appletInfo == null)
                            {
                                throw new PKCS11Exception("PKCS11 Wrapper Object is invalid", PKCS11ReturnCode.CKR_APPLET_NOT_FOUND);
                            }
                        }
                        else
                        {
                            // A zero pReserved means no applet was named, so CSP is assumed.
                            appletInfo = tokenDetails.cardInfo.CardFeatures.ActiveAppletDefinition.Applets.Find(entry => entry.ID == (int)PKCS11OberthurApplets.CSP);
                        }
                    }
                    catch (Exception ex)
                    {
                        /* Eat Exception, we'll just return default value */
                        appletInfo = tokenDetails.cardInfo.CardFeatures.ActiveAppletDefinition.Applets.Find(entry => entry.ID == (int)PKCS11OberthurApplets.CSP);
                        LogManager.GetCurrentClassLogger()?.Warn("Exception occurred whilst attempting to determing the Cryptoki Initialize Arguments. Defaults will be used. Exception message - " + ex.Message);
                    }

                    // Reached only when even the CSP fallback is missing from the card's applet
                    // list.
                    if (appletInfo == null)
                    {
                        throw new PKCS11Exception("PKCS11 Wrapper Object is invalid", PKCS11ReturnCode.CKR_APPLET_NOT_FOUND);
                    }
                }
                else
                {
                    // With no stored initialize arguments at all, CSP is assumed as well.
                    appletInfo = tokenDetails.cardInfo.CardFeatures.ActiveAppletDefinition.Applets.Find(entry => entry.ID == (int)PKCS11OberthurApplets.CSP);
                }

                // Guards the no-arguments path, so a CKR_OK return always comes with a non-null
                // applet entry.
                if (appletInfo == null)
                {
                    throw new PKCS11Exception("PKCS11 Wrapper Object is invalid", PKCS11ReturnCode.CKR_APPLET_NOT_FOUND);
                }
            }
            catch (Exception ex)
            {
                string logText;
                // Any failure returns null through the out parameter written in finally, so a
                // caller never receives a half-resolved entry.
                appletInfo = null;

                // The exact-type test passes on the returnCode only for a PKCS11Exception itself;
                // any other exception, including a subclass of it, becomes CKR_GENERAL_ERROR.
                // Every outer catch in this class uses the same mapping and logs the message as an
                // error.
                if (ex.GetType() == typeof(PKCS11Exception))
                {
                    pkcsRetVal = (ex as PKCS11Exception).returnCode;
                    logText = "PKCS#11 Exception Occurred - " + ex.Message;
                }
                else
                {
                    pkcsRetVal = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    logText = "Exception Occurred - " + ex.Message + ".";
                }
                LogManager.GetCurrentClassLogger()?.Error(logText);
            }
            finally
            {
                // Written in finally so the out parameter is assigned on every path from one
                // place.
                outAppletInfo = appletInfo;
            }

            return (pkcsRetVal);
        }

        /// <summary>
        /// Maps a generic IAppletInfo to the Oberthur enum by its ID and hands it to
        /// SetActiveApplet, which restarts the wrapper. Only the CSP and PKI IDs are accepted; any
        /// other ID returns CKR_DATA_INVALID without touching the wrapper.
        /// </summary>
        public override PKCS11ReturnCode OnSetActiveApplet(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, IAppletInfo appletInfo)
        {
            PKCS11ReturnCode pkcsRetVal = PKCS11ReturnCode.CKR_OK;

            try
            {
                if (wrapper == null)
                {
                    throw new PKCS11Exception("PKCS11 Wrapper Object is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                if (tokenDetails == null)
                {
                    throw new PKCS11Exception("tokenDetails argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                if (appletInfo == null)
                {
                    throw new PKCS11Exception("appletInfo argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                PKCS11OberthurApplets OTApplet = PKCS11OberthurApplets.Undefined;

                if (appletInfo.ID == (int)PKCS11OberthurApplets.CSP)
                {
                    OTApplet = PKCS11OberthurApplets.CSP;
                }
                else if (appletInfo.ID == (int)PKCS11OberthurApplets.PKI)
                {
                    OTApplet = PKCS11OberthurApplets.PKI;
                }
                else
                {
                    throw new PKCS11Exception("Unable to determine applet ID for applet name '" + appletInfo.Name + "'", PKCS11ReturnCode.CKR_DATA_INVALID);
                }

                // This closes every session on the token's slot before reinitializing, so session
                // handles the caller holds are invalid once it returns.
                pkcsRetVal = SetActiveApplet(wrapper, tokenDetails, OTApplet);

                // Whatever code SetActiveApplet returned, a failure is reported to the caller as
                // CKR_ARGUMENTS_BAD; the original code appears only in the error SetActiveApplet
                // logged.
                if (pkcsRetVal != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("Processor core failed to set active applet", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }
            }
            catch (Exception ex)
            {
                string logText;

                if (ex.GetType() == typeof(PKCS11Exception))
                {
                    pkcsRetVal = (ex as PKCS11Exception).returnCode;
                    logText = "PKCS#11 Exception Occurred - " + ex.Message;
                }
                else
                {
                    pkcsRetVal = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    logText = "Exception Occurred - " + ex.Message + ".";
                }
                LogManager.GetCurrentClassLogger()?.Error(logText);
            }

            return (pkcsRetVal);
        }

        /// <summary>
        /// Reads the card serial number directly from the card with an Oberthur APDU addressed by
        /// the slot description, not through a PKCS#11 call. The session is only checked for being
        /// non-zero.
        /// </summary>
        public override PKCS11ReturnCode OnGetSerialNumber(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, out string outSerialNo)
        {
            // Preset to null so that argument failures return no serial; after the APDU call the
            // value is whatever GetSerialNumber wrote, since the catch does not clear it.
            outSerialNo = null;
            PKCS11ReturnCode pkcsRetVal = PKCS11ReturnCode.CKR_OK;

            try
            {
                if (wrapper == null)
                {
                    throw new PKCS11Exception("PKCS11 Wrapper Object is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                if (session == 0)
                {
                    throw new PKCS11Exception("session is invalid", PKCS11ReturnCode.CKR_SESSION_HANDLE_INVALID);
                }

                // A null token, a missing parent slot or a blank description all stop here; the
                // description is the text used to address the card.
                if (tokenDetails == null || string.IsNullOrWhiteSpace(tokenDetails?.parentSlot?.slotInfo.slotDescription))
                {
                    throw new PKCS11Exception("tokenDetails argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                SCardFunctionReturnCodes OTRetVal = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
                // Trimmed because PKCS#11 slot descriptions are fixed-length fields padded with
                // blanks.
                var SlotDescription = tokenDetails?.parentSlot?.slotInfo.slotDescription.Trim();

                if ((OTRetVal = new OberthurAPDU().GetSerialNumber(SlotDescription, out outSerialNo)) != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    // The smart-card status is translated to a PKCS#11 code, so callers see one
                    // set of return codes.
                    throw new PKCS11Exception("ISO7816 Oberthur get Serial Number failed", SCardReturnCodeToPKCS11ReturnCode(OTRetVal));
                }
            }
            catch (Exception ex)
            {
                string logText;

                if (ex.GetType() == typeof(PKCS11Exception))
                {
                    pkcsRetVal = (ex as PKCS11Exception).returnCode;
                    logText = "PKCS#11 Exception Occurred - " + ex.Message;
                }
                else
                {
                    pkcsRetVal = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    logText = "Exception Occurred - " + ex.Message + ".";
                }
                LogManager.GetCurrentClassLogger()?.Error(logText);
            }

            return (pkcsRetVal);
        }


        /// <summary>
        /// Creates a new key container and an RSA key pair bound to it in three steps that must run
        /// in this order: capacity check, container creation, which yields the association
        /// reference, then key generation using that reference. The code returned is the one from
        /// the first step that fails. Handles reach the out parameters only after every step
        /// succeeds and are reset to 0 on any failure.
        /// </summary>
        public override PKCS11ReturnCode OnProcessCreateAssociatedKeyPair(
                PKCS11Wrapper wrapper,
                P11TokenDetails tokenDetails,
                uint session,
                byte[] associationID,
                P11ContentEntryKeyDetails keyPairDetails,
                List<IP11CardContentEntry> existingKeyContainers,
                out uint outPublicKeyHandle,
                out uint outPrivateKeyHandle
            )
        {
            PKCS11ReturnCode pkcsRetVal = PKCS11ReturnCode.CKR_OK;
            uint publicKeyHandle = 0;
            uint privateKeyHandle = 0;
            byte[] associationReference = null;

            outPublicKeyHandle = 0;
            outPrivateKeyHandle = 0;

            try
            {
                if (wrapper == null)
                {
                    throw new PKCS11Exception("PKCS11 Wrapper Object is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                if (session == 0)
                {
                    throw new PKCS11Exception("session is invalid", PKCS11ReturnCode.CKR_SESSION_HANDLE_INVALID);
                }

                // Only null is refused; an empty association ID goes on to container creation.
                if (associationID == null)
                {
                    throw new PKCS11Exception("The Association ID is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }


                // Runs before anything is written to the card, so a full applet returns
                // CKR_KEY_CONTAINER_LIMIT_REACHED with no objects created.
                if ((pkcsRetVal = AppletHasSpaceAvailable(wrapper, tokenDetails, existingKeyContainers)) != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("appletHasSpaceAvailable failed", pkcsRetVal);
                }


                // associationReference comes back from this call and is the only value that ties
                // the key pair to the new container.
                if (
                        (pkcsRetVal = CreateCyptoKeyContainer(
                                wrapper,
                                tokenDetails,
                                session,
                                associationID,
                                keyPairDetails,
                                null,
                                existingKeyContainers,
                                out associationReference)) != PKCS11ReturnCode.CKR_OK
                    )
                {
                    throw new PKCS11Exception("CreateCyptoKeyContainer failed.", pkcsRetVal);
                }


                // Generates the pair against the container's reference; the public and private key
                // handles come back as out values.
                if (
                        (pkcsRetVal = CreateRSAKeyPairAndAssociateWithContentEntry(
                                wrapper,
                                tokenDetails,
                                session,
                                keyPairDetails,
                                associationReference,
                                out publicKeyHandle,
                                out privateKeyHandle)) != PKCS11ReturnCode.CKR_OK
                    )
                {
                    throw new PKCS11Exception("CreateRSAKeyPairAndAssociateWithKeyContainer failed.", pkcsRetVal);
                }


                outPublicKeyHandle = publicKeyHandle;
                outPrivateKeyHandle = privateKeyHandle;
            }
            catch (Exception ex)
            {
                string logText;
                // Both handles are cleared so a failed call never returns a handle from a partly
                // completed run.
                outPublicKeyHandle = 0;
                outPrivateKeyHandle = 0;

                if (ex.GetType() == typeof(PKCS11Exception))
                {
                    pkcsRetVal = (ex as PKCS11Exception).returnCode;
                    logText = "PKCS#11 Exception Occurred - " + ex.Message;
                }
                else
                {
                    pkcsRetVal = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    logText = "Exception Occurred - " + ex.Message + ".";
                }
                LogManager.GetCurrentClassLogger()?.Error(logText);
            }

            return (pkcsRetVal);
        }

        /// <summary>
        /// Same three-step flow as the overload above, except that the key-pair step also returns
        /// the public key as ASN.1 bytes. All three outputs are set together after success and
        /// cleared together on failure.
        /// </summary>
        public override PKCS11ReturnCode OnProcessCreateAssociatedKeyPair(
                PKCS11Wrapper wrapper,
                P11TokenDetails tokenDetails,
                uint session,
                byte[] associationID,
                P11ContentEntryKeyDetails keyPairDetails,
                List<IP11CardContentEntry> existingKeyContainers,
                out uint outPublicKeyHandle,
                out uint outPrivateKeyHandle,
                out byte[] outASN1PublicKey
            )
        {
            PKCS11ReturnCode pkcsRetVal = PKCS11ReturnCode.CKR_OK;
            uint publicKeyHandle = 0;
            uint privateKeyHandle = 0;
            byte[] associationReference = null;
            byte[] asnPubKey = null;

            outPublicKeyHandle = 0;
            outPrivateKeyHandle = 0;
            outASN1PublicKey = null;

            try
            {
                if (wrapper == null)
                {
                    throw new PKCS11Exception("PKCS11 Wrapper Object is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                if (session == 0)
                {
                    throw new PKCS11Exception("session is invalid", PKCS11ReturnCode.CKR_SESSION_HANDLE_INVALID);
                }

                if (associationID == null)
                {
                    throw new PKCS11Exception("The Association ID is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }


                // Capacity is checked before any card object exists, so reaching the limit leaves
                // the card unchanged.
                if ((pkcsRetVal= AppletHasSpaceAvailable(wrapper, tokenDetails, existingKeyContainers)) != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("appletHasSpaceAvailable failed", pkcsRetVal);
                }


                if (
                        (pkcsRetVal = CreateCyptoKeyContainer(
                                wrapper,
                                tokenDetails,
                                session,
                                associationID,
                                keyPairDetails,
                                null,
                                existingKeyContainers,
                                out associationReference)) != PKCS11ReturnCode.CKR_OK
                    )
                {
                    throw new PKCS11Exception("CreateCyptoKeyContainer failed.", pkcsRetVal);
                }


                // This overload of the key-pair step also returns asnPubKey, which is handed out
                // only after the call succeeds.
                if (
                        (pkcsRetVal = CreateRSAKeyPairAndAssociateWithContentEntry(
                                wrapper,
                                tokenDetails,
                                session,
                                keyPairDetails,
                                associationReference,
                                out publicKeyHandle,
                                out privateKeyHandle,
                                out asnPubKey)) != PKCS11ReturnCode.CKR_OK
                    )
                {
                    throw new PKCS11Exception("CreateRSAKeyPairAndAssociateWithKeyContainer failed.", pkcsRetVal);
                }


                outPublicKeyHandle = publicKeyHandle;
                outPrivateKeyHandle = privateKeyHandle;
                outASN1PublicKey = asnPubKey;
            }
            catch (Exception ex)
            {
                string logText;
                outPublicKeyHandle = 0;
                outPrivateKeyHandle = 0;
                outASN1PublicKey = null;

                if (ex.GetType() == typeof(PKCS11Exception))
                {
                    pkcsRetVal = (ex as PKCS11Exception).returnCode;
                    logText = "PKCS#11 Exception Occurred - " + ex.Message;
                }
                else
                {
                    pkcsRetVal = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    logText = "Exception Occurred - " + ex.Message + ".";
                }
                LogManager.GetCurrentClassLogger()?.Error(logText);
            }

            return (pkcsRetVal);
        }

        /// <summary>
        /// Returns a fresh copy of the container entry's association reference, so later changes to
        /// the returned array do not reach the entry. The stored reference is cast to byte[]; a
        /// null reference or a value of another type throws inside the try and returns
        /// CKR_GENERAL_ERROR with a null output.
        /// </summary>
        public override PKCS11ReturnCode GetAssociationReference(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, byte[] associationID, IP11CardContentEntry keyContainer, out byte[] outAssociationReference)
        {
            PKCS11ReturnCode pkcsRetVal = PKCS11ReturnCode.CKR_OK;

            outAssociationReference = null;

            try
            {
                if (keyContainer == null)
                {
                    throw new PKCS11Exception("P11CardContentEntry argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                // Example: a 2-byte reference yields a new 2-byte array holding the same bytes.
                outAssociationReference = new byte[((byte[])keyContainer.associationReference).Length];
                Array.Copy((byte[])keyContainer.associationReference, outAssociationReference, ((byte[])keyContainer.associationReference).Length);
            }
            catch (Exception ex)
            {
                string logText;
                // Cleared again in case the allocation succeeded before the copy threw.
                outAssociationReference = null;

                if (ex.GetType() == typeof(PKCS11Exception))
                {
                    pkcsRetVal = (ex as PKCS11Exception).returnCode;
                    logText = "PKCS#11 Exception Occurred - " + ex.Message;
                }
                else
                {
                    pkcsRetVal = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    logText = "Exception Occurred - " + ex.Message + ".";
                }
                LogManager.GetCurrentClassLogger()?.Error(logText);
            }

            return (pkcsRetVal);
        }


        /// <summary>
        /// Decides whether a container found on the card is hidden from callers. On the PKI applet,
        /// an association ID reading "Default Key Container" or "Temp" in any letter case returns
        /// CKR_ASSOCIATION_ID_FILTERED; every other ID, and every ID on CSP, returns CKR_OK.
        /// </summary>
        public override PKCS11ReturnCode OnFilterAssociationID(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, byte[] associationID)
        {
            PKCS11ReturnCode pkcsRetVal = PKCS11ReturnCode.CKR_OK;
            PKCS11OberthurApplets applet = PKCS11OberthurApplets.Undefined;
            var assocIDStr = string.Empty;

            try
            {
                if (associationID == null)
                {
                    throw new PKCS11Exception("Association ID is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                // A failure here is reported as CKR_ARGUMENTS_BAD rather than GetActiveApplet's
                // own code. GetActiveApplet fails only for a null wrapper; a pReserved name that
                // does not parse falls back to CSP, in which case nothing is filtered.
                if ((pkcsRetVal = GetActiveApplet(wrapper, out applet)) != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("Failed to determine active smart card applet", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                // Decoded as ASCII so the comparison below works on text; an empty array gives an
                // empty string and passes.
                assocIDStr = ASCIIEncoding.ASCII.GetString(associationID);

                // Only whole-string matches are filtered after upper-casing; an ID such as "Temp1"
                // passes, while "temp" and "TEMP" are both filtered.
                if (applet == PKCS11OberthurApplets.PKI)
                {
                    if (assocIDStr.ToUpper() == "DEFAULT KEY CONTAINER")
                    {
                        LogManager.GetCurrentClassLogger()?.Debug("Encountered 'Default Key Container'. This will be skipped.");
                        pkcsRetVal = PKCS11ReturnCode.CKR_ASSOCIATION_ID_FILTERED;
                    }
                    else if (assocIDStr.ToUpper() == "TEMP")
                    {
                        LogManager.GetCurrentClassLogger()?.Debug("Encountered 'Temp'. This will be skipped.");
                        pkcsRetVal = PKCS11ReturnCode.CKR_ASSOCIATION_ID_FILTERED;
                    }
                }
            }
            catch (Exception ex)
            {
                string logText;

                if (ex.GetType() == typeof(PKCS11Exception))
                {
                    pkcsRetVal = (ex as PKCS11Exception).returnCode;
                    logText = "PKCS#11 Exception Occurred - " + ex.Message;
                }
                else
                {
                    pkcsRetVal = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    logText = "Exception Occurred - " + ex.Message + ".";
                }
                LogManager.GetCurrentClassLogger()?.Error(logText);
            }

            return (pkcsRetVal);
        }

        /// <summary>
        /// Derives an association reference from an object on the card by returning the raw bytes
        /// of its CKA_OBJECT_ID attribute. The active applet is resolved first only to name it in
        /// the error text, but a failure there still stops the call. objCont is passed by ref but
        /// never replaced; a null objCont throws and returns CKR_GENERAL_ERROR.
        /// </summary>
        public override PKCS11ReturnCode GetAssociationReferenceForContentEntryObject(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, byte[] associationID, ref PKCS11ObjectContainer objCont, out byte[] outAssociationReference)
        {
            PKCS11ReturnCode pkcsRetVal = PKCS11ReturnCode.CKR_OK;
            CK_ATTRIBUTE? objIDAttr = null;
            byte[] objID = null;

            outAssociationReference = null;

            try
            {
                PKCS11OberthurApplets OTApplet = PKCS11OberthurApplets.Undefined;

                if ((pkcsRetVal = GetActiveApplet(wrapper, out OTApplet)) != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("Failed to determine the active applet", pkcsRetVal);
                }

                // A missing attribute returns findAttribute's own code together with a null
                // output.
                pkcsRetVal = objCont.findAttribute(CK_ATTRIBUTE_TYPE.CKA_OBJECT_ID, out objIDAttr);

                if (pkcsRetVal  != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception(String.Format("Failed to locate CKA_OBJECT_ID attribute of {0} Object. Container is not valid for applet '{1}' CSP Key Container structure",objCont.getClassType(), OTApplet.ToString()), pkcsRetVal);
                }

                // Copies ulValueLen bytes from the attribute's native buffer into a managed array,
                // so the result does not depend on that buffer afterwards.
                objID = IntPtrToByteArray(objIDAttr.Value.pValue, (int)objIDAttr.Value.ulValueLen);
                
                if (objID == null)
                {
                    throw new PKCS11Exception("Failed to successfully convert CKA_OBJECT_ID data to byte array", PKCS11ReturnCode.CKR_ATTRIBUTE_CONVERSION_FAILED);
                }

                outAssociationReference = objID;
            }
            catch (Exception ex)
            {
                string logText;
                // Cleared so no partial reference leaves the method on failure.
                outAssociationReference = null;

                if (ex.GetType() == typeof(PKCS11Exception))
                {
                    pkcsRetVal = (ex as PKCS11Exception).returnCode;
                    logText = "PKCS#11 Exception Occurred - " + ex.Message;
                }
                else
                {
                    pkcsRetVal = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    logText = "Exception Occurred - " + ex.Message + ".";
                }
                LogManager.GetCurrentClassLogger()?.Error(logText);
            }

            return (pkcsRetVal);
        }

        /// <summary>
        /// Called for each object during discovery to decide whether it belongs to the entry with
        /// the given reference: an object matches when the CKA_ID test against reference succeeds.
        /// On a match addObject is true and result becomes ascDiscoveryMethodUsed; otherwise result
        /// is left as passed in.
        /// </summary>
        public override PKCS11ReturnCode OnFindAssocObject(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, byte[] reference, ref PKCS11ObjectContainer objCont, ref bool addObject, ref P11ObjectDetectedResult result)
        {
            PKCS11ReturnCode pkcsRetVal = PKCS11ReturnCode.CKR_OK;

            // Cleared first so every early exit reports no match.
            addObject = false;

            try
            {
                if (wrapper == null)
                {
                    throw new PKCS11Exception("PKCS11 Wrapper arguments is null", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                if (session == 0)
                {
                    throw new PKCS11Exception("session is invalid", PKCS11ReturnCode.CKR_SESSION_HANDLE_INVALID);
                }

                if (objCont == null)
                {
                    throw new PKCS11Exception("P11 Object Container is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                // Example: reference {0x0A, 0x0B} is compared with the object's CKA_ID over those
                // two bytes. A null reference throws on reference.Length and yields
                // CKR_GENERAL_ERROR. When there is no match, the non-OK code from
                // hasAttributeWithValue stays in pkcsRetVal and is returned together with
                // addObject false.
                if ((pkcsRetVal = objCont.hasAttributeWithValue(CK_ATTRIBUTE_TYPE.CKA_ID, P11ATTRIBVALSRCH.Exact, reference, reference.Length)) == PKCS11ReturnCode.CKR_OK)
                {
                    addObject = true;
                    result = P11ObjectDetectedResult.ascDiscoveryMethodUsed;
                }
                else
                {
                    addObject = false;  /* Just for Clarity, its already false, but just in case */
                }
            }
            catch (Exception ex)
            {
                string logText;

                if (ex.GetType() == typeof(PKCS11Exception))
                {
                    pkcsRetVal = (ex as PKCS11Exception).returnCode;
                    logText = "PKCS#11 Exception Occurred - " + ex.Message;
                }
                else
                {
                    pkcsRetVal = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    logText = "Exception Occurred - " + ex.Message + ".";
                }
                LogManager.GetCurrentClassLogger()?.Error(logText);
            }

            return (pkcsRetVal);
        }

        /// <summary>
        /// Resolves the current applet as an enum from the wrapper's stored initialize arguments,
        /// like OnGetActiveApplet but without consulting the card's applet list. It returns a
        /// non-OK code only for a null wrapper, with applet set to Undefined; in every other case
        /// applet ends up as the parsed value or CSP.
        /// </summary>
        protected PKCS11ReturnCode GetActiveApplet(PKCS11Wrapper wrapper, out PKCS11OberthurApplets applet)
        {
            PKCS11ReturnCode retVal = PKCS11ReturnCode.CKR_OK;

            applet = PKCS11OberthurApplets.Undefined;

            try
            {
                if (wrapper == null)
                {
                    throw new PKCS11Exception("The wrapper argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                var initArgs = wrapper.cryptokiInitializeArguments;

                if (initArgs != null)
                {
                    try
                    {
                        if (initArgs.pReserved != IntPtr.Zero)
                        {
                            var name = string.Empty;

                            name = Marshal.PtrToStringAnsi(initArgs.pReserved);

                            // The name is parsed back into the enum. A name that does not parse
                            // falls to the catch below and becomes CSP. A zero pReserved means no
                            // applet was chosen, and CSP is used.
                            applet = name.ToEnum<PKCS11OberthurApplets>();
                        }
                        else
                        {
                            applet = PKCS11OberthurApplets.CSP;
                        }
                    }
                    catch (Exception ex) //eat exception and use default
                    {
                        // Any failure reading or parsing the name defaults to CSP and is logged
                        // only as a warning, so callers still get CKR_OK.
                        applet = PKCS11OberthurApplets.CSP;
                        LogManager.GetCurrentClassLogger()?.Warn("Exception occurred whilst attempting to determing the Cryptoki Initialize Arguments. Defaults will be used. Exception message - " + ex.Message);
                    }
                }
                else
                {
                    // No stored arguments also means CSP.
                    applet = PKCS11OberthurApplets.CSP;
                }
            }
            catch (Exception ex)
            {
                string logText;

                // Undefined marks the failure so callers that ignore the return code do not act on
                // a stale applet.
                applet = PKCS11OberthurApplets.Undefined;

                if (ex.GetType() == typeof(PKCS11Exception))
                {
                    retVal = (ex as PKCS11Exception).returnCode;
                    logText = "PKCS#11 Exception Occurred - " + ex.Message;
                }
                else
                {
                    retVal = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    logText = "Exception Occurred - " + ex.Message + ".";
                }
                LogManager.GetCurrentClassLogger()?.Error(logText);
            }

            return (retVal);
        }

        /// <summary>
        /// Switches applets by restarting Cryptoki: closes all sessions on the token's slot,
        /// finalizes the library if it was initialized, and calls C_Initialize again with the
        /// applet's string value as pReserved. Undefined is refused before anything is touched.
        /// Callers must open and log in to new sessions afterwards.
        /// </summary>
        protected PKCS11ReturnCode SetActiveApplet(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, PKCS11OberthurApplets applet)
        {
            PKCS11ReturnCode pkcsRetVal = PKCS11ReturnCode.CKR_OK;

            try
            {
                if (wrapper == null)
                {
                    throw new PKCS11Exception("The wrapper argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                if (tokenDetails == null)
                {
                    throw new PKCS11Exception("tokenDetails argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                // Refused up front because Undefined has no string value the getters could map
                // back to an applet.
                if (applet == PKCS11OberthurApplets.Undefined)
                {
                    throw new PKCS11Exception("The supplied Oberthur applet is invalid", PKCS11ReturnCode.CKR_GENERAL_ERROR); 
                }

                // The lock keeps the close, finalize and initialize sequence from interleaving
                // with another thread that locks the same wrapper; code that calls the wrapper
                // without taking this lock is not held off.
                lock (wrapper)
                {
                    // C_Finalize is only valid on an initialized library, so the teardown is
                    // skipped on a fresh wrapper.
                    if (wrapper.isInitialized)
                    {
                        // Its return code is not checked; the finalize that follows decides
                        // whether the switch continues. Session handles for this slot are invalid
                        // from here on.
                        wrapper.C_CloseAllSessions(tokenDetails.parentSlot.slotID);

                        // A failed finalize ends the switch with that code; C_Initialize is not
                        // attempted.
                        if ((pkcsRetVal = wrapper.C_Finalize(IntPtr.Zero)) != PKCS11ReturnCode.CKR_OK)
                        {
                            throw new PKCS11Exception("C_Finalize failed", pkcsRetVal);
                        }
                    }

                    // Only pReserved is set here; the other fields of the initialize arguments
                    // keep their defaults.
                    var initArgs = new CK_C_INITIALIZE_ARGS()
                    {
                        pReserved = applet.EnumStringValueToIntPtr()
                    };

                    // A failed C_Initialize returns its code, and the wrapper is then left
                    // finalized if it was initialized before.
                    if ((pkcsRetVal = wrapper.C_Initialize(initArgs)) != PKCS11ReturnCode.CKR_OK)
                    {
                        throw new PKCS11Exception("C_Initialize failed to initialize Cryptoki session", pkcsRetVal);
                    }
                }
            }
            catch (Exception ex)
            {
                string logText;

                if (ex.GetType() == typeof(PKCS11Exception))
                {
                    pkcsRetVal = (ex as PKCS11Exception).returnCode;
                    logText = "PKCS#11 Exception Occurred - " + ex.Message;
                }
                else
                {
                    pkcsRetVal = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    logText = "Exception Occurred - " + ex.Message + ".";
                }
                LogManager.GetCurrentClassLogger()?.Error(logText);
            }

            return (pkcsRetVal);
        }


        /// <summary>
        /// Fallback container limit, used when there is no token information or the card's applet
        /// definition has no entry for the requested applet. It is static and not readonly, so an
        /// assignment anywhere changes the limit for every instance.
        /// </summary>
        protected static int MAX_OBERTHUR_KEYCONT = 4;


        /// <summary>
        /// Returns CKR_OK while another key container can be created and
        /// CKR_KEY_CONTAINER_LIMIT_REACHED once the existing count reaches the limit. With token
        /// details it resolves the active applet and uses that applet's own limit; without them it
        /// applies MAX_OBERTHUR_KEYCONT directly.
        /// </summary>
        public override PKCS11ReturnCode OnAppletHasSpaceAvailable(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, List<IP11CardContentEntry> existingKeyContainers)
        {
            PKCS11ReturnCode pkcsRetVal = PKCS11ReturnCode.CKR_OK;

            try
            {
                if (tokenDetails != null)
                {
                    PKCS11OberthurApplets OTApplet = PKCS11OberthurApplets.Undefined;

                    if ((pkcsRetVal = GetActiveApplet(wrapper, out OTApplet)) != PKCS11ReturnCode.CKR_OK)
                    {
                        throw new PKCS11Exception("Failed to determine the active applet", pkcsRetVal);
                    }

                    // appletHasSpaceAvailable logs and returns its own code, so a full applet
                    // comes back as a code rather than an exception here.
                    pkcsRetVal = appletHasSpaceAvailable(wrapper, tokenDetails, OTApplet, existingKeyContainers);
                }
                else
                {
                    // Example: with the default of 4, three existing containers pass and four are
                    // refused. A null list makes the lifted >= comparison false, so it always
                    // passes.
                    if (existingKeyContainers?.Count >= MAX_OBERTHUR_KEYCONT)
                    {
                        throw new PKCS11Exception("The Maximum number of allowed (default) Key Containers on the active applet is already met.", PKCS11ReturnCode.CKR_KEY_CONTAINER_LIMIT_REACHED);
                    }
                }
            }
            catch (Exception ex)
            {
                string logText = string.Empty;

                if (ex.GetType() == typeof(PKCS11Exception))
                {
                    pkcsRetVal = (ex as PKCS11Exception).returnCode;
                    logText = "PKCS#11 Exception Occurred - " + ex.Message;
                }
                else
                {
                    pkcsRetVal = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    logText = "Exception Occurred - " + ex.Message + ".";
                }
                LogManager.GetCurrentClassLogger()?.Error(logText);
            }

            return (pkcsRetVal);
        }

        /* Version of applethasspace for selecting which applet is necessary */
        protected PKCS11ReturnCode appletHasSpaceAvailable(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, PKCS11OberthurApplets OTApplet, List<IP11CardContentEntry> existingKeyContainers)
        {
            // Compares the number of existing containers with the limit of the given applet,
            // looked up by ID in the card's active applet definition, and falls back to
            // MAX_OBERTHUR_KEYCONT when the definition or the applet entry is missing.
            PKCS11ReturnCode retVal = PKCS11ReturnCode.CKR_OK;

   
            try
            {
                if (tokenDetails != null)
                {
                    // The null-conditional chain turns a missing cardInfo, feature set, definition
                    // or applet list into null, which selects the fallback limit.
                    var firstApplet = tokenDetails?.cardInfo?.CardFeatures?.ActiveAppletDefinition?.Applets?.Find(applet => applet.ID == (int)OTApplet);

                    if (firstApplet != null)
                    {
                        // Example: an applet entry with MaxKeyContainers 6 allows creation with 5
                        // existing containers and refuses at 6; a null list always passes.
                        if (existingKeyContainers?.Count >= firstApplet.MaxKeyContainers)
                        {
                            throw new PKCS11Exception("The Maximum number of allowed Key Containers on the '" + OTApplet.ToString() +  "' applet is already met.", PKCS11ReturnCode.CKR_KEY_CONTAINER_LIMIT_REACHED);
                        }
                    }
                    else
                    {
                        if (existingKeyContainers?.Count >= MAX_OBERTHUR_KEYCONT)
                        {
                            throw new PKCS11Exception("The Maximum number of allowed (default) Key Containers on the '"+ OTApplet.ToString() + "' applet is already met.", PKCS11ReturnCode.CKR_KEY_CONTAINER_LIMIT_REACHED);
                        }
                    }
                }
                else
                {
                    if (existingKeyContainers?.Count >= MAX_OBERTHUR_KEYCONT)
                    {
                        throw new PKCS11Exception("The Maximum number of allowed (default) Key Containers on the active applet is already met.", PKCS11ReturnCode.CKR_KEY_CONTAINER_LIMIT_REACHED);
                    }
                }
            }
            catch (Exception ex)
            {
                string logText = string.Empty;

                if (ex.GetType() == typeof(PKCS11Exception))
                {
                    retVal = (ex as PKCS11Exception).returnCode;
                    logText = "PKCS#11 Exception Occurred - " + ex.Message;
                }
                else
                {
                    retVal = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    logText = "Exception Occurred - " + ex.Message + ".";
                }
                LogManager.GetCurrentClassLogger()?.Error(logText);
            }

            return (retVal);
        }


        /// <summary>
        /// Runs after the container object is created: reads the object's CKA_OBJECT_ID and returns
        /// those bytes as the association ID to use from then on. This is the same attribute
        /// GetAssociationReferenceForContentEntryObject returns as an association reference.
        /// </summary>
        public override PKCS11ReturnCode onKeyContainerObjectCreated(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, byte[] associationID, uint keyContainerHandle, byte[] associationReference, out byte[] outAssociationID)
        {
            PKCS11ReturnCode pkcsRetVal = PKCS11ReturnCode.CKR_OK;
            byte[] newAssocID = null;

            // The template asks for a single attribute, whose entry starts with no buffer and a
            // zero length.
            CK_ATTRIBUTE?[] baseAttribs = {
                                    new CK_ATTRIBUTE() { type = CK_ATTRIBUTE_TYPE.CKA_OBJECT_ID,     pValue = IntPtr.Zero, ulValueLen = 0},
            };

            outAssociationID = null;

            try
            {
                PKCS11ObjectContainer pko = null;
                
                // Reads the attribute by object handle into a new object container pko; a failure
                // returns that call's code.
                if ((pkcsRetVal = HSPKCS11Utils.PKCS11Utilities.getObjectAttributesByObjectHandle(wrapper, session, keyContainerHandle, baseAttribs, ref pko)) != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("C_GetAttributeValue failed", pkcsRetVal);
                }

                if (pko == null || pko.getAttributes().Count == 0)
                {
                    throw new PKCS11Exception("PKCS11ObjectContainer instance is invalid", pkcsRetVal);
                }

                // Index 0 is the CKA_OBJECT_ID requested above, the only attribute in the
                // template; its bytes are copied into a managed array before the finally block
                // runs.
                newAssocID = IntPtrToByteArray(pko.getAttributes()[0].pValue, (int)pko.getAttributes()[0].ulValueLen);
                outAssociationID = newAssocID;
            }
            catch (Exception ex)
            {
                string logText = string.Empty;

                if (ex.GetType() == typeof(PKCS11Exception))
                {
                    pkcsRetVal = (ex as PKCS11Exception).returnCode;
                    logText = "PKCS#11 Exception Occurred - " + ex.Message;
                }
                else
                {
                    pkcsRetVal = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    logText = "Exception Occurred - " + ex.Message + ".";
                }
                LogManager.GetCurrentClassLogger()?.Error(logText);
            }
            finally
            {
                // The template is freed on every path, after its value has been copied out.
                if (baseAttribs != null)
                {
                    destroyAttributes(ref baseAttribs);
                }
            }
            
            return (pkcsRetVal);
        }
        

        /// <summary>
        /// Builds the seven-attribute template for the data object that serves as an Oberthur key
        /// container: a token object of class CKO_DATA, not private, modifiable, with a fixed
        /// CKA_APPLICATION value, a two-byte CKA_VALUE chosen by the key-pair type, and the
        /// association ID as its label.
        /// </summary>
        public override PKCS11ReturnCode onCreatePopulatedKeyContainerTemplate(P11TokenDetails tokenDetails, P11ContentEntryKeyDetails keyPairDetails, byte[] associationID, byte[] associationReference, out CK_ATTRIBUTE?[] outPublicKeyTemplate)
        {
            PKCS11ReturnCode pkcsRetVal = PKCS11ReturnCode.CKR_OK;
            CK_ATTRIBUTE?[] pubKeyTmpl = null;

            outPublicKeyTemplate = null;

            try
            {
                CK_OBJECT ckoData = CK_OBJECT.CKO_DATA;
                byte[] oidData = new byte[2];
                var appData = new byte[3] { 0x43, 0x53, 0x50 }; /* CSP Container */
                bool isTrue = true;
                bool isFalse = false;
                CK_ATTRIBUTE? tmpAttrb = null;

                if (keyPairDetails == null)
                {
                    throw new PKCS11Exception("The Key Pair Details arguemtn is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                if (associationID == null)
                {
                    throw new PKCS11Exception("The Assocaition ID is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                // Slots are fixed: 0 class, 1 token, 2 private, 3 modifiable, 4 application, 5
                // value, 6 label.
                pubKeyTmpl = new CK_ATTRIBUTE?[7];

                // Example: a Signature pair gets CKA_VALUE bytes 01 01 and a KeyExchange pair gets
                // 02 01; any other type is refused with CKR_ARGUMENTS_BAD.
                if (keyPairDetails.keyPairType == P11KeyPairType.Signature)
                {
                    oidData[0] = 0x01;
                    oidData[1] = 0x01;

                }
                else if (keyPairDetails.keyPairType == P11KeyPairType.KeyExchange)
                {
                    oidData[0] = 0x02;
                    oidData[1] = 0x01;
                }
                else
                {
                    throw new PKCS11Exception("Invalid signature type supplied.", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                /* CKA_CLASS */
                pkcsRetVal = createAttribute(HSPKCS11Wrapper.CK_ATTRIBUTE_TYPE.CKA_CLASS, (uint)ckoData, out tmpAttrb);
                if (pkcsRetVal != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("Failed to create CKA_CLASS attribute", pkcsRetVal);
                }
                // Each attribute is stored in its slot as soon as it is created, so if a later
                // step throws, the catch can free every attribute built so far through pubKeyTmpl.
                pubKeyTmpl[0] = tmpAttrb;

                tmpAttrb = null;

                /* CKA_TOKEN */
                pkcsRetVal = createAttribute(HSPKCS11Wrapper.CK_ATTRIBUTE_TYPE.CKA_TOKEN, isTrue, out tmpAttrb);
                if (pkcsRetVal != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("Failed to create CKA_TOKEN attribute", pkcsRetVal);
                }
                pubKeyTmpl[1] = tmpAttrb;

                tmpAttrb = null;

                /* CKA_PRIVATE */
                pkcsRetVal = createAttribute(HSPKCS11Wrapper.CK_ATTRIBUTE_TYPE.CKA_PRIVATE, isFalse, out tmpAttrb);
                if (pkcsRetVal != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("Failed to create CKA_PRIVATE attribute", pkcsRetVal);
                }
                pubKeyTmpl[2] = tmpAttrb;

                tmpAttrb = null;

                /* CKA_MODIFIABLE */
                pkcsRetVal = createAttribute(HSPKCS11Wrapper.CK_ATTRIBUTE_TYPE.CKA_MODIFIABLE, isTrue, out tmpAttrb);
                if (pkcsRetVal != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("Failed to create CKA_MODIFIABLE attribute", pkcsRetVal);
                }
                pubKeyTmpl[3] = tmpAttrb;

                tmpAttrb = null;

                /* CKA_APPLICATION */
                pkcsRetVal = createAttribute(HSPKCS11Wrapper.CK_ATTRIBUTE_TYPE.CKA_APPLICATION, appData, out tmpAttrb);
                if (pkcsRetVal != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("Failed to create CKA_APPLICATION attribute", pkcsRetVal);
                }
                pubKeyTmpl[4] = tmpAttrb;

                tmpAttrb = null;

                /* CKA_VALUE */
                pkcsRetVal = createAttribute(HSPKCS11Wrapper.CK_ATTRIBUTE_TYPE.CKA_VALUE, oidData, out tmpAttrb);
                if (pkcsRetVal != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("Failed to create CKA_VALUE attribute", pkcsRetVal);
                }
                pubKeyTmpl[5] = tmpAttrb;

                tmpAttrb = null;

                /* CKA_LABEL */
                pkcsRetVal = createAttribute(HSPKCS11Wrapper.CK_ATTRIBUTE_TYPE.CKA_LABEL, associationID, out tmpAttrb);
                if (pkcsRetVal != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("Failed to create CKA_LABEL attribute", pkcsRetVal);
                }
                // The association ID bytes become CKA_LABEL exactly as given, with no encoding
                // step.
                pubKeyTmpl[6] = tmpAttrb;

                tmpAttrb = null;

                // On success the allocated attributes leave through the out parameter and freeing
                // them falls to the caller; this method frees them only in the catch.
                outPublicKeyTemplate = pubKeyTmpl;
            }
            catch (Exception ex)
            {
                string logText;

                // Frees whatever attributes were stored before the failure and drops the local
                // reference.
                if (pubKeyTmpl != null)
                {
                    HSPKCS11Wrapper.PKCS11CKAUtils.destroyAttributes(ref pubKeyTmpl);
                    pubKeyTmpl = null;
                }

                outPublicKeyTemplate = null;


                if (ex.GetType() == typeof(PKCS11Exception))
                {
                    pkcsRetVal = (ex as PKCS11Exception).returnCode;
                    logText = "PKCS#11 Exception Occurred - " + ex.Message;
                }
                else
                {
                    pkcsRetVal = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    logText = "Exception Occurred - " + ex.Message + ".";
                }
                LogManager.GetCurrentClassLogger()?.Error(logText);
            }

            return (pkcsRetVal);
        }

        /// <summary>
        /// Builds the seven-attribute RSA public-key template: token, modifiable, encrypt and
        /// verify all true, the key type and modulus size taken from keyPairDetails, and a fixed
        /// public exponent. The token details and association ID are not part of it.
        /// </summary>
        public override PKCS11ReturnCode OnCreatePopulatedRSAPublicKeyTemplate(P11TokenDetails tokenDetails, P11ContentEntryKeyDetails keyPairDetails, byte[] associationID, out CK_ATTRIBUTE?[] outPublicKeyTemplate)
        {
            PKCS11ReturnCode pkcsRetVal = PKCS11ReturnCode.CKR_OK;
            bool isTrue = true;
            // The big-endian bytes 01 00 01 give the exponent 65537, applied to every key built
            // from this template.
            byte[] publicExponent = new byte[] { 0x01, 0x00, 0x01 };
            CK_ATTRIBUTE? tmpAttrb = null;
            CK_ATTRIBUTE?[] pubKeyTmpl = null;

            outPublicKeyTemplate = null;
 
            try
            {
                // keyPairDetails is dereferenced without a null test, so null throws and yields
                // CKR_GENERAL_ERROR. Any detail left at Unknown or None is refused with
                // CKR_ARGUMENTS_BAD.
                if (keyPairDetails.keyPairType == P11KeyPairType.Unknown || 
                    keyPairDetails.keyPairSize == P11KeyPairSize.Unknown || 
                    keyPairDetails.P11KeyType == P11KeyTypes.None)
                {
                    throw new PKCS11Exception("One or more Key Pair Details are invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                // Seven slots are filled in order; on success every slot is set, so no null entry
                // is passed on.
                pubKeyTmpl = new CK_ATTRIBUTE?[7];


                /* CKA_TOKEN */
                pkcsRetVal = createAttribute(HSPKCS11Wrapper.CK_ATTRIBUTE_TYPE.CKA_TOKEN, isTrue, out tmpAttrb);
                if (pkcsRetVal != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("Failed to create CKA_TOKEN attribute", pkcsRetVal);
                }
                pubKeyTmpl[0] = tmpAttrb;

                tmpAttrb = null;

                /* CKA_MODIFIABLE */
                pkcsRetVal = createAttribute(HSPKCS11Wrapper.CK_ATTRIBUTE_TYPE.CKA_MODIFIABLE, isTrue, out tmpAttrb);
                if (pkcsRetVal != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("Failed to create CKA_MODIFIABLE attribute", pkcsRetVal);
                }
                pubKeyTmpl[1] = tmpAttrb;

                tmpAttrb = null;

                /* CKA_ENCRYPT */
                pkcsRetVal = createAttribute(HSPKCS11Wrapper.CK_ATTRIBUTE_TYPE.CKA_ENCRYPT, isTrue, out tmpAttrb);
                if (pkcsRetVal != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("Failed to create CKA_ENCRYPT attribute", pkcsRetVal);
                }
                pubKeyTmpl[2] = tmpAttrb;

                tmpAttrb = null;

                /* CKA_VERIFY */
                pkcsRetVal = createAttribute(HSPKCS11Wrapper.CK_ATTRIBUTE_TYPE.CKA_VERIFY, isTrue, out tmpAttrb);
                if (pkcsRetVal != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("Failed to create CKA_VERIFY attribute", pkcsRetVal);
                }
                pubKeyTmpl[3] = tmpAttrb;

                tmpAttrb = null;


                /* CKA_KEY_TYPE */
                pkcsRetVal = createAttribute(HSPKCS11Wrapper.CK_ATTRIBUTE_TYPE.CKA_KEY_TYPE, (uint)keyPairDetails.P11KeyType, out tmpAttrb);
                if (pkcsRetVal != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("Failed to create CKA_KEY_TYPE attribute", pkcsRetVal);
                }
                pubKeyTmpl[4] = tmpAttrb;

                tmpAttrb = null;


                /* CKA_MODULUS_BITS */
                pkcsRetVal = createAttribute(HSPKCS11Wrapper.CK_ATTRIBUTE_TYPE.CKA_MODULUS_BITS, (uint)keyPairDetails.keyPairSize, out tmpAttrb);
                if (pkcsRetVal != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("Failed to create CKA_MODULUS_BITS attribute", pkcsRetVal);
                }
                pubKeyTmpl[5] = tmpAttrb;

                tmpAttrb = null;


                /* CKA_PUBLIC_EXPONENT */
                pkcsRetVal = createAttribute(HSPKCS11Wrapper.CK_ATTRIBUTE_TYPE.CKA_PUBLIC_EXPONENT, publicExponent, out tmpAttrb);
                if (pkcsRetVal != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("Failed to create CKA_PUBLIC_EXPONENT attribute", pkcsRetVal);
                }
                pubKeyTmpl[6] = tmpAttrb;

                tmpAttrb = null;


                outPublicKeyTemplate = pubKeyTmpl;
            }
            catch (Exception ex)
            {
                string logText;

                outPublicKeyTemplate = null;


                // Frees any attributes stored before the failure.
                if (pubKeyTmpl != null)
                {
                    HSPKCS11Wrapper.PKCS11CKAUtils.destroyAttributes(ref pubKeyTmpl);
                }


                if (ex.GetType() == typeof(PKCS11Exception))
                {
                    pkcsRetVal = (ex as PKCS11Exception).returnCode;
                    logText = "PKCS#11 Exception Occurred - " + ex.Message;
                }
                else
                {
                    pkcsRetVal = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    logText = "Exception Occurred - " + ex.Message + ".";
                }
                LogManager.GetCurrentClassLogger()?.Error(logText);
            }

            return (pkcsRetVal);
        }

        /// <summary>
        /// Builds the six-attribute RSA private-key template: CKA_ID set to the association ID,
        /// token and private true, decrypt and sign true, and the key type. CKA_ID is also the
        /// attribute OnFindAssocObject compares against a reference.
        /// </summary>
        public override PKCS11ReturnCode OnCreatePopulatedRSAPrivateKeyTemplate(P11TokenDetails tokenDetails, P11ContentEntryKeyDetails keyPairDetails, byte[] associationID, out CK_ATTRIBUTE?[] outPrivateKeyTemplate)
        {
            PKCS11ReturnCode pkcsRetVal = PKCS11ReturnCode.CKR_OK;
            bool isTrue = true;
            CK_ATTRIBUTE? tmpAttrb = null;
            CK_ATTRIBUTE?[] privKeyTmpl = null;

            outPrivateKeyTemplate = null;
          
            try
            {
                // Same detail checks as the public template, plus a required association ID; an
                // empty ID is not refused.
                if (keyPairDetails.keyPairType == P11KeyPairType.Unknown || 
                    keyPairDetails.keyPairSize == P11KeyPairSize.Unknown || 
                    keyPairDetails.P11KeyType == P11KeyTypes.None)
                {
                    throw new PKCS11Exception("One or more Key Pair Details are invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                if (associationID == null)
                {
                    throw new PKCS11Exception("The Key Container Association ID is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                // Slots: 0 ID, 1 token, 2 private, 3 decrypt, 4 sign, 5 key type.
                privKeyTmpl = new CK_ATTRIBUTE?[6];


                /* CKA_ID */
                pkcsRetVal = createAttribute(HSPKCS11Wrapper.CK_ATTRIBUTE_TYPE.CKA_ID, associationID, out tmpAttrb);
                if (pkcsRetVal != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("Failed to create CKA_ID attribute", pkcsRetVal);
                }
                privKeyTmpl[0] = tmpAttrb;

                tmpAttrb = null;

                /* CKA_TOKEN */
                pkcsRetVal = createAttribute(HSPKCS11Wrapper.CK_ATTRIBUTE_TYPE.CKA_TOKEN, isTrue, out tmpAttrb);
                if (pkcsRetVal != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("Failed to create CKA_TOKEN attribute", pkcsRetVal);
                }
                privKeyTmpl[1] = tmpAttrb;

                tmpAttrb = null;

                /* CKA_PRIVATE */
                pkcsRetVal = createAttribute(HSPKCS11Wrapper.CK_ATTRIBUTE_TYPE.CKA_PRIVATE, isTrue, out tmpAttrb);
                if (pkcsRetVal != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("Failed to create CKA_MODIFIABLE attribute", pkcsRetVal);
                }
                privKeyTmpl[2] = tmpAttrb;

                tmpAttrb = null;

                // Both known types get identical decrypt and sign flags; the type only decides
                // whether slots 3 and 4 are filled. A type other than Signature, KeyExchange or
                // Unknown leaves those two slots null in the returned template.
                if (keyPairDetails.keyPairType == P11KeyPairType.Signature)
                {
                    /* CKA_DECRYPT */
                    pkcsRetVal = createAttribute(HSPKCS11Wrapper.CK_ATTRIBUTE_TYPE.CKA_DECRYPT, isTrue, out tmpAttrb);
                    if (pkcsRetVal != PKCS11ReturnCode.CKR_OK)
                    {
                        throw new PKCS11Exception("Failed to create CKA_DECRYPT attribute", pkcsRetVal);
                    }
                    privKeyTmpl[3] = tmpAttrb;

                    tmpAttrb = null;

                    /* CKA_SIGN */
                    pkcsRetVal = createAttribute(HSPKCS11Wrapper.CK_ATTRIBUTE_TYPE.CKA_SIGN, isTrue, out tmpAttrb);
                    if (pkcsRetVal != PKCS11ReturnCode.CKR_OK)
                    {
                        throw new PKCS11Exception("Failed to create CKA_SIGN attribute", pkcsRetVal);
                    }
                    privKeyTmpl[4] = tmpAttrb;

                    tmpAttrb = null;
                }
                else if (keyPairDetails.keyPairType == P11KeyPairType.KeyExchange)
                {
                    /* CKA_DECRYPT */
                    pkcsRetVal = createAttribute(HSPKCS11Wrapper.CK_ATTRIBUTE_TYPE.CKA_DECRYPT, isTrue, out tmpAttrb);
                    if (pkcsRetVal != PKCS11ReturnCode.CKR_OK)
                    {
                        throw new PKCS11Exception("Failed to create CKA_DECRYPT attribute", pkcsRetVal);
                    }
                    privKeyTmpl[3] = tmpAttrb;

                    tmpAttrb = null;

                    /* CKA_SIGN */
                    pkcsRetVal = createAttribute(HSPKCS11Wrapper.CK_ATTRIBUTE_TYPE.CKA_SIGN, isTrue, out tmpAttrb);
                    if (pkcsRetVal != PKCS11ReturnCode.CKR_OK)
                    {
                        throw new PKCS11Exception("Failed to create CKA_SIGN attribute", pkcsRetVal);
                    }
                    privKeyTmpl[4] = tmpAttrb;

                    tmpAttrb = null;
                }


                /* CKA_KEY_TYPE */
                pkcsRetVal = createAttribute(HSPKCS11Wrapper.CK_ATTRIBUTE_TYPE.CKA_KEY_TYPE, (uint)keyPairDetails.P11KeyType, out tmpAttrb);
                if (pkcsRetVal != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("Failed to create CKA_KEY_TYPE attribute", pkcsRetVal);
                }
                // The key type always lands in the last slot, after the usage slots.
                privKeyTmpl[5] = tmpAttrb;

                tmpAttrb = null;

                // As with the public template, ownership of the attributes passes to the caller on
                // success.
                outPrivateKeyTemplate = privKeyTmpl;
            }
            catch (Exception ex)
            {
                string logText;

                outPrivateKeyTemplate = null;

                // Frees the attributes stored before the failure so none outlive the call.
                if (privKeyTmpl != null)
                {
                    HSPKCS11Wrapper.PKCS11CKAUtils.destroyAttributes(ref privKeyTmpl);
                }


                if (ex.GetType() == typeof(PKCS11Exception))
                {
                    pkcsRetVal = (ex as PKCS11Exception).returnCode;
                    logText = "PKCS#11 Exception Occurred - " + ex.Message;
                }
                else
                {
                    pkcsRetVal = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    logText = "Exception Occurred - " + ex.Message + ".";
                }
                LogManager.GetCurrentClassLogger()?.Error(logText);
            }

            return (pkcsRetVal);
        }

        /// <summary>
        /// Builds an X.509 certificate object template by parsing the certificate bytes, taking the
        /// subject's common name and handing both, with the association, to
        /// DefaultCreatePopulatedX509CertificateTemplate.
        /// </summary>
        public override PKCS11ReturnCode OnCreatePopulatedX509CertificateTemplate(byte[] ASN1CertData, byte[] association, out CK_ATTRIBUTE?[] outX509CertTemplate)
        {
            var retVal = PKCS11ReturnCode.CKR_OK;

            outX509CertTemplate = null;

            try
            {
                var certCommonName = string.Empty;

                if (ASN1CertData == null)
                {
                    throw new PKCS11Exception("ASN1 Certificate Data is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                // Bytes that are not a readable certificate make the constructor throw, which
                // returns CKR_GENERAL_ERROR.
                X509Certificate2 cert = new X509Certificate2(ASN1CertData);

                // Group 1 captures the text after the first "CN=" up to the next comma. Example: a
                // subject of "CN=Token User, O=Example" gives "Token User". With no CN the pattern
                // still matches its empty alternative at the end of the string, so group 1 is
                // empty and the check below refuses it.
                certCommonName = Regex.Match(cert.Subject, @"CN=([^\,]{0,})|$").Groups[1].ToString();

                if (string.IsNullOrEmpty(certCommonName))
                {
                    throw new PKCS11Exception("Failed to extract the common name from the X.509 certificate", PKCS11ReturnCode.CKR_DATA_INVALID);
                }

                // The base builder's code is returned unchanged, and its template goes straight to
                // the caller.
                retVal = DefaultCreatePopulatedX509CertificateTemplate(ASN1CertData, certCommonName, association, out outX509CertTemplate);
            }
            catch (Exception ex)
            {
                string logText;

                outX509CertTemplate = null;


                if (ex.GetType() == typeof(PKCS11Exception))
                {
                    retVal = (ex as PKCS11Exception).returnCode;
                    logText = "PKCS#11 Exception Occurred - " + ex.Message;
                }
                else
                {
                    retVal = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    logText = "Exception Occurred - " + ex.Message + ".";
                }
                LogManager.GetCurrentClassLogger()?.Error(logText);
            }

            return (retVal);
        }

        /// <summary>
        /// Leaves the association ID and all other state untouched, so import proceeds with the
        /// caller's values.
        /// </summary>
        public override PKCS11ReturnCode OnBeforeImport(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, IP11CardContentEntry contEntry, byte[] associationReference, ref byte[] assoicationID)
        {
            return (PKCS11ReturnCode.CKR_OK);
        }

        /// <summary>
        /// Accepts every completed import without changing the certificate template.
        /// </summary>
        public override PKCS11ReturnCode OnImportCompleted(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, byte[] associationID, byte[] ASN1Data, ref CK_ATTRIBUTE?[] X509CertTemplate)
        {

            return (PKCS11ReturnCode.CKR_OK);
        }

        /// <summary>
        /// Deletes every modifiable, deletable key container found on the card, each with its
        /// certificate and key objects. The session must be read-write and logged in as user or
        /// security officer. A failed destroy does not stop the loop: the remaining objects are
        /// still attempted and the call returns CKR_GENERAL_ERROR at the end.
        /// </summary>
        public override PKCS11ReturnCode OnDeleteAllAssociatedCardContentEntries(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint hSession)
        {
            PKCS11ReturnCode pkcsRetVal = PKCS11ReturnCode.CKR_OK;
            PKCS11ReturnCode lastKnownReturnCode = PKCS11ReturnCode.CKR_OK;
            List<IP11CardContentEntry> keyConts = null;


            try
            {
                if (wrapper == null)
                {
                    throw new PKCS11Exception("wrapper arguments is null", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                if (hSession == 0)
                {
                    throw new PKCS11Exception("session is invalid", PKCS11ReturnCode.CKR_SESSION_HANDLE_INVALID);
                }

                CK_SESSION_INFO sessionInfo = new CK_SESSION_INFO();

                if ((pkcsRetVal = wrapper.C_GetSessionInfo(hSession, ref sessionInfo)) != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("C_GetSessionInfo failed", pkcsRetVal);
                }

                // Only the two read-write logged-in states pass; a read-only or public session
                // returns CKR_USER_NOT_LOGGED_IN before any search.
                if (sessionInfo.state != CK_STATE.CKS_RW_SO_FUNCTIONS && sessionInfo.state != CK_STATE.CKS_RW_USER_FUNCTIONS)
                {
                    throw new PKCS11Exception("Session is not logged in as required", PKCS11ReturnCode.CKR_USER_NOT_LOGGED_IN);
                }

                // The search runs with no association ID. CKR_CARD_CONTENT_NOT_FOUND is not
                // thrown: it is logged as a warning and, since pkcsRetVal still holds it, it is
                // also what the method returns.
                if ((pkcsRetVal = OnSearchForAssociatedCardContentEntries(wrapper, tokenDetails, hSession, null, P11CONTENTSRCH.Q_DELETE | P11CONTENTSRCH.Q_NONE | P11CONTENTSRCH.Q_MODIFIABLE, ref keyConts)) != PKCS11ReturnCode.CKR_OK)
                {
                    if (pkcsRetVal == PKCS11ReturnCode.CKR_CARD_CONTENT_NOT_FOUND)
                    {
                        LogManager.GetCurrentClassLogger()?.Warn("Smart Card is potentially empty");
                    }
                    else
                    {
                        throw new PKCS11Exception("getAllKeyContainers failed", pkcsRetVal);
                    }
                }
                else
                {
                    if (keyConts == null)
                    {
                        throw new PKCS11Exception("P11 Container entries is invalid", PKCS11ReturnCode.CKR_GENERAL_ERROR);
                    }

                    // In each entry the certificate goes first and the container object last, so
                    // the container still exists while the objects grouped under it are removed.
                    // Null entries are skipped.
                    foreach (IP11CardContentEntry entry in keyConts)
                    {
                        if (entry != null)
                        {
                            // The text form of the ID is used only in the warnings below.
                            var assocIDs = AssociationIDString(entry.associationID);

                            if (entry.certificateObject != null)
                            {
                                if ((pkcsRetVal = wrapper.C_DestroyObject(hSession, entry.certificateObject.getObjectHandle())) != PKCS11ReturnCode.CKR_OK)
                                {
                                    // Kept separately because pkcsRetVal is overwritten by each
                                    // later destroy. Example: if the certificate destroy fails but
                                    // the other three succeed, pkcsRetVal ends as CKR_OK while
                                    // lastKnownReturnCode still holds the failure.
                                    lastKnownReturnCode = pkcsRetVal;
                                    LogManager.GetCurrentClassLogger()?.Warn("Failed to destroy certificate object for key container '" + assocIDs + "'");
                                }
                            }

                            if (entry.publicKeyObject != null)
                            {
                                if ((pkcsRetVal = wrapper.C_DestroyObject(hSession, entry.publicKeyObject.getObjectHandle())) != PKCS11ReturnCode.CKR_OK)
                                {
                                    lastKnownReturnCode = pkcsRetVal;
                                    LogManager.GetCurrentClassLogger()?.Warn("Failed to destroy Public Key object for key container '" + assocIDs + "'");
                                }
                            }

                            if (entry.privateKeyObject != null)
                            {
                                if ((pkcsRetVal = wrapper.C_DestroyObject(hSession, entry.privateKeyObject.getObjectHandle())) != PKCS11ReturnCode.CKR_OK)
                                {
                                    lastKnownReturnCode = pkcsRetVal;
                                    LogManager.GetCurrentClassLogger()?.Warn("Failed to destroy Private Key object for key container '" + assocIDs + "'");
                                }
                            }


                            if (entry.containerObject != null)
                            {
                                if ((pkcsRetVal = wrapper.C_DestroyObject(hSession, entry.containerObject.getObjectHandle())) != PKCS11ReturnCode.CKR_OK)
                                {
                                    lastKnownReturnCode = pkcsRetVal;
                                    LogManager.GetCurrentClassLogger()?.Warn("Failed to destroy Key Container object for key container '" + assocIDs + "'");
                                }
                            }
                        }
                    }

                    // Any recorded failure turns the result into CKR_GENERAL_ERROR; the individual
                    // destroy codes are not returned.
                    if (lastKnownReturnCode != PKCS11ReturnCode.CKR_OK)
                    {
                        pkcsRetVal = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    }
                }
            }
            catch (Exception ex)
            {
                string logText;

                if (ex.GetType() == typeof(PKCS11Exception))
                {
                    pkcsRetVal = (ex as PKCS11Exception).returnCode;
                    logText = "PKCS#11 Exception Occurred - " + ex.Message;
                }
                else
                {
                    pkcsRetVal = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    logText = "Exception Occurred - " + ex.Message + ".";
                }
                LogManager.GetCurrentClassLogger()?.Error(logText);
            }

            return (pkcsRetVal);
        }

        /// <summary>
        /// Deletes one key container selected by association ID, with the same session checks and
        /// destroy order as OnDeleteAllAssociatedCardContentEntries. With partial set the search
        /// uses Q_PARTIAL, otherwise Q_EXACT; either way only the first entry returned is deleted,
        /// even when the search finds several.
        /// </summary>
        public override PKCS11ReturnCode OnDeleteAssociatedCardContentByAssociationID(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint hSession, byte[] associationID, bool partial)
        {
            PKCS11ReturnCode pkcsRetVal = PKCS11ReturnCode.CKR_OK;
            PKCS11ReturnCode lastKnownReturnCode = PKCS11ReturnCode.CKR_OK;
            List<IP11CardContentEntry> keyConts = null;

            try
            {
                if (wrapper == null)
                {
                    throw new PKCS11Exception("wrapper arguments is null", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                if (hSession == 0)
                {
                    throw new PKCS11Exception("session is invalid", PKCS11ReturnCode.CKR_SESSION_HANDLE_INVALID);
                }

                CK_SESSION_INFO sessionInfo = new CK_SESSION_INFO();

                if ((pkcsRetVal = wrapper.C_GetSessionInfo(hSession, ref sessionInfo)) != PKCS11ReturnCode.CKR_OK)
                {
                    throw new PKCS11Exception("C_GetSessionInfo failed", pkcsRetVal);
                }

                // Same rule as the delete-all path: only read-write sessions logged in as user or
                // security officer may delete.
                if (sessionInfo.state != CK_STATE.CKS_RW_SO_FUNCTIONS && sessionInfo.state != CK_STATE.CKS_RW_USER_FUNCTIONS)
                {
                    throw new PKCS11Exception("Session is not logged in as required", PKCS11ReturnCode.CKR_USER_NOT_LOGGED_IN);
                }


                // As in the delete-all path, CKR_CARD_CONTENT_NOT_FOUND is logged and returned
                // rather than thrown.
                if ((pkcsRetVal = OnSearchForAssociatedCardContentEntries(wrapper, tokenDetails, hSession, associationID, (partial ? P11CONTENTSRCH.Q_PARTIAL : P11CONTENTSRCH.Q_EXACT) | P11CONTENTSRCH.Q_DELETE | P11CONTENTSRCH.Q_MODIFIABLE, ref keyConts)) != PKCS11ReturnCode.CKR_OK)
                {
                    if (pkcsRetVal == PKCS11ReturnCode.CKR_CARD_CONTENT_NOT_FOUND)
                    {
                        LogManager.GetCurrentClassLogger()?.Warn("Smart Card is potentially empty");
                    }
                    else
                    {
                        throw new PKCS11Exception("getFirstAssociatedCardContentEntryByAssociationID failed", pkcsRetVal);
                    }
                }
                else
                {
                    // A successful search that still yields a null or empty list returns
                    // CKR_GENERAL_ERROR.
                    if (keyConts == null || keyConts.Count <= 0)
                    {
                        throw new PKCS11Exception("P11 Container entries is invalid", PKCS11ReturnCode.CKR_GENERAL_ERROR);
                    }

                    // The ID text comes from the found entry, not the argument, so with a partial
                    // search the warnings name the container actually deleted.
                    var assocIDs = AssociationIDString(keyConts[0].associationID);

                    // The first match's objects are destroyed in the order certificate, public key,
                    // private key, container. A failed destroy is logged and the rest still go.
                    if (keyConts[0].certificateObject != null)
                    {
                        if ((pkcsRetVal = wrapper.C_DestroyObject(hSession, keyConts[0].certificateObject.getObjectHandle())) != PKCS11ReturnCode.CKR_OK)
                        {
                            lastKnownReturnCode = pkcsRetVal;
                            LogManager.GetCurrentClassLogger()?.Warn("Failed to destroy certificate object for key container '" + assocIDs + "'");
                        }
                    }

                    if (keyConts[0].publicKeyObject != null)
                    {
                        if ((pkcsRetVal = wrapper.C_DestroyObject(hSession, keyConts[0].publicKeyObject.getObjectHandle())) != PKCS11ReturnCode.CKR_OK)
                        {
                            lastKnownReturnCode = pkcsRetVal;
                            LogManager.GetCurrentClassLogger()?.Warn("Failed to destroy Public Key object for key container '" + assocIDs + "'");
                        }
                    }

                    if (keyConts[0].privateKeyObject != null)
                    {
                        if ((pkcsRetVal = wrapper.C_DestroyObject(hSession, keyConts[0].privateKeyObject.getObjectHandle())) != PKCS11ReturnCode.CKR_OK)
                        {
                            lastKnownReturnCode = pkcsRetVal;
                            LogManager.GetCurrentClassLogger()?.Warn("Failed to destroy Private Key object for key container '" + assocIDs + "'");
                        }
                    }

                    if (keyConts[0].containerObject != null)
                    {
                        if ((pkcsRetVal = wrapper.C_DestroyObject(hSession, keyConts[0].containerObject.getObjectHandle())) != PKCS11ReturnCode.CKR_OK)
                        {
                            lastKnownReturnCode = pkcsRetVal;
                            LogManager.GetCurrentClassLogger()?.Warn("Failed to destroy Key Container object for key container '" + assocIDs + "'");
                        }
                    }

                    
                    // One failed destroy makes the whole call CKR_GENERAL_ERROR, even if the last
                    // destroy succeeded.
                    if (lastKnownReturnCode != PKCS11ReturnCode.CKR_OK)
                    {
                        pkcsRetVal = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    }
                }
            }
            catch (Exception ex)
            {
                string logText;

                if (ex.GetType() == typeof(PKCS11Exception))
                {
                    pkcsRetVal = (ex as PKCS11Exception).returnCode;
                    logText = "PKCS#11 Exception Occurred - " + ex.Message;
                }
                else
                {
                    pkcsRetVal = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    logText = "Exception Occurred - " + ex.Message + ".";
                }
                LogManager.GetCurrentClassLogger()?.Error(logText);
            }

            return (pkcsRetVal);
        }


        /// <summary>
        /// Checks a PIN directly on the card with an Oberthur APDU and reports the remaining tries
        /// through retries. CKU_SO verifies the admin PIN; every other user type verifies the user
        /// PIN. The session is only checked for being non-zero.
        /// </summary>
        public override PKCS11ReturnCode OnVerifySmartCardPin(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, CK_USER_TYPE userType, string pinNumber, ref int retries)
        {
            // -1 marks that no count was read; it stays -1 when a check fails before the card is
            // asked, and otherwise holds what VerifyPin wrote.
            retries = -1;
            PKCS11ReturnCode pkcsRetVal = PKCS11ReturnCode.CKR_OK;

            try
            {
                if (wrapper == null)
                {
                    throw new PKCS11Exception("PKCS11 Wrapper Object is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                if (session == 0)
                {
                    throw new PKCS11Exception("session is invalid", PKCS11ReturnCode.CKR_SESSION_HANDLE_INVALID);
                }

                // Only the empty string is refused here; null does not match case "" and is passed
                // on to VerifyPin.
                switch (pinNumber)
                {
                    case "":
                        throw new PKCS11Exception("Pinumber Pin argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                    default:
                        break;
                }

                if (tokenDetails == null || string.IsNullOrWhiteSpace(tokenDetails?.parentSlot?.slotInfo.slotDescription))
                {
                    throw new PKCS11Exception("tokenDetails argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                var OTAPI = new OberthurAPDU();
                // Any user type other than CKU_SO, including context-specific ones, maps to the
                // user PIN.
                var ApduPinType = userType == CK_USER_TYPE.CKU_SO ? APDUPIN.AdminPin : APDUPIN.UserPin;
                var SlotDescription = tokenDetails?.parentSlot?.slotInfo.slotDescription.Trim();
                SCardFunctionReturnCodes OTRetVal = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
 
                if ((OTRetVal = OTAPI.VerifyPin(SlotDescription, ApduPinType, pinNumber, ref retries)) != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    // The message names the PIN type checked, and the smart-card status is mapped
                    // to a PKCS#11 code.
                    throw new PKCS11Exception("ISO7816 Oberthur " + (userType == CK_USER_TYPE.CKU_SO ? "SO Pin" : "User Pin") + " Pin verification failed", SCardReturnCodeToPKCS11ReturnCode(OTRetVal));

                }
            }
            catch (Exception ex)
            {
                string logText;

                if (ex.GetType() == typeof(PKCS11Exception))
                {
                    pkcsRetVal = (ex as PKCS11Exception).returnCode;
                    logText = "PKCS#11 Exception Occurred - " + ex.Message;
                }
                else
                {
                    pkcsRetVal = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    logText = "Exception Occurred - " + ex.Message + ".";
                }
                LogManager.GetCurrentClassLogger()?.Error(logText);
            }

            return (pkcsRetVal);
        }

        /// <summary>
        /// Changes the user PIN through C_SetPIN on the given session, unlike the admin-PIN and
        /// unblock paths, which go to the card by APDU. In PKCS#11, C_SetPIN changes the PIN of the
        /// user logged in to that session, or the user PIN when it is not logged in. C_SetPIN's
        /// code is returned unchanged.
        /// </summary>
        public override PKCS11ReturnCode OnChangeUserPinNumber(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, string oldPin, string newPin)
        {
            PKCS11ReturnCode pkcsRetVal = PKCS11ReturnCode.CKR_OK;

            try
            {
                if (wrapper == null)
                {
                    throw new PKCS11Exception("PKCS11 Wrapper Object is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                if (session == 0)
                {
                    throw new PKCS11Exception("session is invalid", PKCS11ReturnCode.CKR_SESSION_HANDLE_INVALID);
                }

                // The nested switches refuse an empty old PIN first, then an empty new PIN; null
                // matches neither case.
                switch (oldPin)
                {
                    case "":
                        throw new PKCS11Exception("Old Pin argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                    default:
                        switch (newPin)
                        {
                            case "":
                                throw new PKCS11Exception("New Pin argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                            default:
                                break;
                        }
                        break;
                }

                // Lengths are string character counts. A null PIN reaches .Length here and throws,
                // which returns CKR_GENERAL_ERROR.
                pkcsRetVal = wrapper.C_SetPIN(session, oldPin, (uint)oldPin.Length, newPin, (uint)newPin.Length);
            }
            catch (Exception ex)
            {
                string logText;

                if (ex.GetType() == typeof(PKCS11Exception))
                {
                    pkcsRetVal = (ex as PKCS11Exception).returnCode;
                    logText = "PKCS#11 Exception Occurred - " + ex.Message;
                }
                else
                {
                    pkcsRetVal = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    logText = "Exception Occurred - " + ex.Message + ".";
                }
                LogManager.GetCurrentClassLogger()?.Error(logText);
            }

            return (pkcsRetVal);
        }

        /// <summary>
        /// Changes the security-officer PIN on the card with an Oberthur APDU addressed by the
        /// trimmed slot description, taking the old and new admin PINs.
        /// </summary>
        public override PKCS11ReturnCode OnChangeAdminPinNumber(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, string oldAdminPin, string newAdminPin)
        {
            PKCS11ReturnCode pkcsRetVal = PKCS11ReturnCode.CKR_OK;

            try
            {
                if (wrapper == null)
                {
                    throw new PKCS11Exception("PKCS11 Wrapper Object is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                if (session == 0)
                {
                    throw new PKCS11Exception("session is invalid", PKCS11ReturnCode.CKR_SESSION_HANDLE_INVALID);
                }

                // Same empty-string checks as the user-PIN change; null PINs pass through to
                // ChangeAdminPin.
                switch (oldAdminPin)
                {
                    case "":
                        throw new PKCS11Exception("Old Admin Pin argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                    default:
                        switch (newAdminPin)
                        {
                            case "":
                                throw new PKCS11Exception("New Admin Pin argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                            default:
                                break;
                        }
                        break;
                }

                // The slot description is required because it is what addresses the card for the
                // APDU.
                if (tokenDetails == null || string.IsNullOrWhiteSpace(tokenDetails?.parentSlot?.slotInfo.slotDescription))
                {
                    throw new PKCS11Exception("tokenDetails argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                var OTAPI = new OberthurAPDU();
                var SlotDescription = tokenDetails?.parentSlot?.slotInfo.slotDescription.Trim();  
                SCardFunctionReturnCodes OTRetVal = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
 
                // A card-level failure is returned as the mapped PKCS#11 code.
                if ((OTRetVal = OTAPI.ChangeAdminPin(SlotDescription, oldAdminPin, newAdminPin)) != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    throw new PKCS11Exception("ISO7816 Oberthur Admin Pin Change failed", SCardReturnCodeToPKCS11ReturnCode(OTRetVal));
                }
            }
            catch (Exception ex)
            {
                string logText;

                if (ex.GetType() == typeof(PKCS11Exception))
                {
                    pkcsRetVal = (ex as PKCS11Exception).returnCode;
                    logText = "PKCS#11 Exception Occurred - " + ex.Message;
                }
                else
                {
                    pkcsRetVal = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    logText = "Exception Occurred - " + ex.Message + ".";
                }
                LogManager.GetCurrentClassLogger()?.Error(logText);
            }

            return (pkcsRetVal);
        }

        /// <summary>
        /// Resets the user PIN by APDU, passing the admin PIN and the new user PIN to
        /// UnblockUserPin on the card named by the trimmed slot description.
        /// </summary>
        public override PKCS11ReturnCode OnUnblockUserPinNumber(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, string adminPin, string newUserPin)
        {
            PKCS11ReturnCode pkcsRetVal = PKCS11ReturnCode.CKR_OK;

            try
            {
                if (wrapper == null)
                {
                    throw new PKCS11Exception("PKCS11 Wrapper Object is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                if (session == 0)
                {
                    throw new PKCS11Exception("session is invalid", PKCS11ReturnCode.CKR_SESSION_HANDLE_INVALID);
                }

                // Empty admin or new user PINs are refused; null values pass through to
                // UnblockUserPin.
                switch (adminPin)
                {
                    case "":
                        throw new PKCS11Exception("Old Admin Pin argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                    default:
                        switch (newUserPin)
                        {
                            case "":
                                throw new PKCS11Exception("New User Pin argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                            default:
                                break;
                        }
                        break;
                }

                if (tokenDetails == null || string.IsNullOrWhiteSpace(tokenDetails?.parentSlot?.slotInfo.slotDescription))
                {
                    throw new PKCS11Exception("tokenDetails argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                }

                var OTAPI = new OberthurAPDU();
                var SlotDescription = tokenDetails?.parentSlot?.slotInfo.slotDescription.Trim();
                SCardFunctionReturnCodes OTRetVal = SCardFunctionReturnCodes.SCARD_S_SUCCESS;
                
                // The smart-card status is mapped to a PKCS#11 code, as for the other APDU
                // operations.
                if ((OTRetVal = OTAPI.UnblockUserPin(SlotDescription, adminPin, newUserPin)) != SCardFunctionReturnCodes.SCARD_S_SUCCESS)
                {
                    throw new PKCS11Exception("ISO7816 Oberthur Unblock Pin failed", SCardReturnCodeToPKCS11ReturnCode(OTRetVal));
                }
            }
            catch (Exception ex)
            {
                string logText;

                if (ex.GetType() == typeof(PKCS11Exception))
                {
                    pkcsRetVal = (ex as PKCS11Exception).returnCode;
                    logText = "PKCS#11 Exception Occurred - " + ex.Message;
                }
                else
                {
                    pkcsRetVal = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    logText = "Exception Occurred - " + ex.Message + ".";
                }
                LogManager.GetCurrentClassLogger()?.Error(logText);
            }

            return (pkcsRetVal);
        }
    }
}
