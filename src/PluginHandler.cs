/*
 * Manages the lifecycle of one shared processor through static calls. SetupProcessor checks its
 * arguments, builds and initializes a processor, and stores it. GetProcessorInstance hands back
 * the stored object, and TearDownProcessor uninitializes and clears it. Every read or write of the
 * stored instance happens under one lock object. Setup and teardown catch their exceptions, log
 * them and return a status code instead.
 */
using System;
using System.Collections.Generic;
using System.Threading;
namespace OTP11Proc
{
	public class PluginHandler
	{
		private static object _singletonGuard = new object();
		private static P11CSPKeyContainerOberthurProcessor _OTP11CSPSCardInstance = null;

		public static HSUtils.CommonReturnCode SetupProcessor(Dictionary<string, string> initializeArguments, out HSSmartCardProcessor.SCardProcessorPluginFlags outFlags)
		{
			HSUtils.CommonReturnCode returnCode = HSUtils.CommonReturnCode.S_OK;
			HSSmartCardProcessor.SCardProcessorPluginFlags sCardProcessorPluginFlag = 0;
			try
			{
				if (initializeArguments == null)
				{
					throw new HSUtils.CommonException("The dictionary of paramaters is invalid", HSUtils.CommonReturnCode.E_BADARG);
				}
				// The "P11LibraryPath" key must be present and not whitespace-only; a value of "
				// " fails with E_BADARG before the lock is taken.
				if (!initializeArguments.ContainsKey("P11LibraryPath") || string.IsNullOrWhiteSpace(initializeArguments["P11LibraryPath"]))
				{
					throw new HSUtils.CommonException("The 'P11LibraryPath' setting variable is not present or it's value is missing", HSUtils.CommonReturnCode.E_BADARG);
				}
				Monitor.Enter(_singletonGuard);
				try
				{
					P11CSPKeyContainerOberthurProcessor p11CSPKeyContainerOberthurProcessor = new P11CSPKeyContainerOberthurProcessor();
					if (p11CSPKeyContainerOberthurProcessor == null)
					{
						throw new HSUtils.CommonException("Failed to create instance of P11CSPKeyContainerOberthurProcessor", HSUtils.CommonReturnCode.E_NOMEMORY);
					}
					// A non-OK result is rethrown so the catch below logs it and returns that same
					// code, leaving the stored instance unchanged.
					returnCode = p11CSPKeyContainerOberthurProcessor.InitializeProcessor(initializeArguments);
					if (returnCode != HSUtils.CommonReturnCode.S_OK)
					{
						throw new HSUtils.CommonException("Failed to initialize the P11CSPKeyContainerOberthurProcessor", returnCode);
					}
					// The instance is stored only after initialize succeeds, so
					// GetProcessorInstance never returns one whose initialize failed.
					PluginHandler._OTP11CSPSCardInstance = p11CSPKeyContainerOberthurProcessor;
					sCardProcessorPluginFlag = HSSmartCardProcessor.SCardProcessorPluginFlags.SingleInstance;
				}
				finally
				{
					Monitor.Exit(_singletonGuard);
				}
			}
			catch (Exception exception)
			{
				string logText = null;
				// On failure the flags are cleared. The finally below copies them into outFlags on
				// every path, so callers see SingleInstance only after a successful setup.
				sCardProcessorPluginFlag = 0;
				// This is an exact type comparison, so a subclass of CommonException is reported
				// as E_GENERICEXCEPTION instead of its own code.
				if (exception.GetType() != typeof(HSUtils.CommonException))
				{
					returnCode = HSUtils.CommonReturnCode.E_GENERICEXCEPTION;
					logText = string.Concat("Exception Occurred - ", exception.Message, ".");
				}
				else
				{
					returnCode = (exception as HSUtils.CommonException).returnCode;
					logText = string.Concat("Common Exception Occurred - ", exception.Message);
				}
				NLog.LogManager.GetCurrentClassLogger()?.Error(logText);
			}
			finally
			{
				outFlags = sCardProcessorPluginFlag;
			}
			return returnCode;
		}

		/// <summary>
		/// Both arguments are ignored. The result is the shared instance, or null before a
		/// successful setup or after a successful teardown.
		/// </summary>
		public static object GetProcessorInstance(Dictionary<string, string> instanceArguments, object initObj)
		{
			object instance;
			Monitor.Enter(_singletonGuard);
			try
			{
				instance = PluginHandler._OTP11CSPSCardInstance;
			}
			finally
			{
				Monitor.Exit(_singletonGuard);
			}
			return instance;
		}

		public static HSUtils.CommonReturnCode ReleaseProcessorInstance(ref object instance)
		{
			// This always reports unsupported; the stored instance is cleared only by
			// TearDownProcessor.
			return HSUtils.CommonReturnCode.E_FUNCTIONNOTSUPPORTED;
		}

		public static HSUtils.CommonReturnCode TearDownProcessor()
		{
			HSUtils.CommonReturnCode returnCode = HSUtils.CommonReturnCode.S_OK;
			try
			{
				Monitor.Enter(_singletonGuard);
				try
				{
					// With no stored instance, teardown does nothing and returns S_OK, so repeated
					// calls are harmless.
					if (PluginHandler._OTP11CSPSCardInstance != null)
					{
						returnCode = PluginHandler._OTP11CSPSCardInstance.UninitializeProcessor();
						if (returnCode != HSUtils.CommonReturnCode.S_OK)
						{
							throw new HSUtils.CommonException("Failed to uninitialize the P11CSPKeyContainerOberthurProcessor", returnCode);
						}
						// The instance is cleared only after uninitialize succeeds; on failure it
						// stays stored, so teardown can be called again.
						PluginHandler._OTP11CSPSCardInstance = null;
					}
				}
				finally
				{
					Monitor.Exit(_singletonGuard);
				}
			}
			catch (Exception exception)
			{
				HSPKCS11Wrapper.PKCS11ReturnCode pKCS11ReturnCode = HSPKCS11Wrapper.PKCS11ReturnCode.CKR_OK;
				string logText = null;
				// An exact PKCS11Exception keeps its own code, mapped; the CommonException thrown
				// above keeps the failed uninitialize result.
				if (exception.GetType() != typeof(HSPKCS11Wrapper.PKCS11Exception))
				{
					pKCS11ReturnCode = HSPKCS11Wrapper.PKCS11ReturnCode.E_GENERALERROR;
					logText = string.Concat("Exception Occurred - ", exception.Message, ".");
				}
				else
				{
					pKCS11ReturnCode = (exception as HSPKCS11Wrapper.PKCS11Exception).returnCode;
					logText = string.Concat("Common Exception Occurred - ", exception.Message);
				}
				NLog.LogManager.GetCurrentClassLogger()?.Error(logText);
				// An exception that is not exactly a PKCS11Exception goes through the mapping as
				// E_GENERALERROR.
				returnCode = HSPKCS11Utils.PKCS11Utilities.PKCS11ReturnCodeToCommonReturnCode(pKCS11ReturnCode);
				if (exception.GetType() == typeof(HSUtils.CommonException))
				{
					returnCode = (exception as HSUtils.CommonException).returnCode;
				}
			}
			return returnCode;
		}
	}
}
