using System;
using System.Collections.Generic;
using System.Threading;
namespace OTP11Proc
{
	/// <summary>
	/// Static plug-in entry points; all access to the shared processor goes through
	/// _singletonGuard.
	/// </summary>
	public class PluginHandler
	{
		private static object _singletonGuard = new object();
		private static P11CSPKeyContainerOberthurProcessor _OTP11CSPSCardInstance = null;

		public static HSUtils.CommonReturnCode SetupProcessor(Dictionary<string, string> initializeArguments, out HSSmartCardProcessor.SCardProcessorPluginFlags outFlags)
		{
			HSUtils.CommonReturnCode func = 0;
			HSSmartCardProcessor.SCardProcessorPluginFlags sCardProcessorPluginFlag = 0;
			try
			{
				if (initializeArguments == null)
				{
					throw new HSUtils.CommonException("The dictionary of paramaters is invalid", HSUtils.CommonReturnCode.E_BADARG);
				}
				// Rejects a missing, empty or whitespace-only path before any processor is
				// created.
				if (!initializeArguments.ContainsKey("P11LibraryPath") || string.IsNullOrWhiteSpace(initializeArguments["P11LibraryPath"]))
				{
					throw new HSUtils.CommonException("The 'P11LibraryPath' setting variable is not present or it's value is missing", HSUtils.CommonReturnCode.E_BADARG);
				}
				object _singletonGuard = PluginHandler._singletonGuard;
				Monitor.Enter(_singletonGuard);
				try
				{
					P11CSPKeyContainerOberthurProcessor p11CSPKeyContainerOberthurProcessor = new P11CSPKeyContainerOberthurProcessor();
					if (p11CSPKeyContainerOberthurProcessor == null)
					{
						throw new HSUtils.CommonException("Failed to create instance of P11CSPKeyContainerOberthurProcessor", HSUtils.CommonReturnCode.E_NOMEMORY);
					}
					func = p11CSPKeyContainerOberthurProcessor.InitializeProcessor(initializeArguments);
					if (func != HSUtils.CommonReturnCode.S_OK)
					{
						throw new HSUtils.CommonException("Failed to initialize the P11CSPKeyContainerOberthurProcessor", func);
					}
					// The shared instance is replaced only after InitializeProcessor returns S_OK;
					// a repeated call overwrites the previous instance without uninitializing it.
					PluginHandler._OTP11CSPSCardInstance = p11CSPKeyContainerOberthurProcessor;
					sCardProcessorPluginFlag = HSSmartCardProcessor.SCardProcessorPluginFlags.SingleInstance;
				}
				finally
				{
					Monitor.Exit(_singletonGuard);
				}
			}
			catch (Exception exception1)
			{
				Exception exception = exception1;
				string str = null;
				sCardProcessorPluginFlag = 0;
				// Exact type test: a subclass of CommonException is reported as
				// E_GENERICEXCEPTION, not with its own return code.
				if (exception.GetType() != typeof(HSUtils.CommonException))
				{
					func = HSUtils.CommonReturnCode.E_GENERICEXCEPTION;
					str = string.Concat("Exception Occurred - ", exception.Message, ".");
				}
				else
				{
					func = (exception as HSUtils.CommonException).returnCode;
					str = string.Concat("Common Exception Occurred - ", exception.Message);
				}
				NLog.LogManager.GetCurrentClassLogger()?.Error(str);
			}
			finally
			{
				// Runs on every path, so the out parameter is always assigned: SingleInstance on
				// success, zero after any failure.
				outFlags = sCardProcessorPluginFlag;
			}
			return func;
		}

		public static object GetProcessorInstance(Dictionary<string, string> instanceArguments, object initObj)
		{
			object func;
			object _singletonGuard = PluginHandler._singletonGuard;
			Monitor.Enter(_singletonGuard);
			try
			{
				// Returns null if setup has not succeeded or teardown has run; every caller gets
				// the same shared object.
				func = PluginHandler._OTP11CSPSCardInstance;
			}
			finally
			{
				Monitor.Exit(_singletonGuard);
			}
			return func;
		}

		public static HSUtils.CommonReturnCode ReleaseProcessorInstance(ref object instance)
		{
			// Callers share one instance, so it is never released here; only TearDownProcessor
			// shuts it down.
			return HSUtils.CommonReturnCode.E_FUNCTIONNOTSUPPORTED;
		}

		public static HSUtils.CommonReturnCode TearDownProcessor()
		{
			HSUtils.CommonReturnCode func = 0;
			try
			{
				object _singletonGuard = PluginHandler._singletonGuard;
				Monitor.Enter(_singletonGuard);
				try
				{
					if (PluginHandler._OTP11CSPSCardInstance != null)
					{
						HSUtils.CommonReturnCode commonReturnCode = PluginHandler._OTP11CSPSCardInstance.UninitializeProcessor();
						func = commonReturnCode;
						if (commonReturnCode != HSUtils.CommonReturnCode.S_OK)
						{
							throw new HSUtils.CommonException("Failed to uninitialize the P11CSPKeyContainerOberthurProcessor", func);
						}
						PluginHandler._OTP11CSPSCardInstance = null;
					}
				}
				finally
				{
					Monitor.Exit(_singletonGuard);
				}
			}
			catch (Exception exception1)
			{
				Exception exception = exception1;
				HSPKCS11Wrapper.PKCS11ReturnCode pKCS11ReturnCode = 0;
				string str = null;
				// An exact PKCS11Exception keeps its own code, mapped; the CommonException thrown
				// above keeps the failed uninitialize result.
				if (exception.GetType() != typeof(HSPKCS11Wrapper.PKCS11Exception))
				{
					pKCS11ReturnCode = HSPKCS11Wrapper.PKCS11ReturnCode.E_GENERALERROR;
					str = string.Concat("Exception Occurred - ", exception.Message, ".");
				}
				else
				{
					pKCS11ReturnCode = (exception as HSPKCS11Wrapper.PKCS11Exception).returnCode;
					str = string.Concat("Common Exception Occurred - ", exception.Message);
				}
				NLog.LogManager.GetCurrentClassLogger()?.Error(str);
				func = HSPKCS11Utils.PKCS11Utilities.PKCS11ReturnCodeToCommonReturnCode(pKCS11ReturnCode);
				if (exception.GetType() == typeof(HSUtils.CommonException))
				{
					func = (exception as HSUtils.CommonException).returnCode;
				}
			}
			return func;
		}
	}
}
