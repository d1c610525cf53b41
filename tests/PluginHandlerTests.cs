/*
 * Checks the static plugin life cycle: setting up from valid settings gives one shared processor
 * whose wrapper is initialized, and tearing down finalizes that wrapper and drops the instance.
 * Bad settings are refused before any instance exists.
 */
using System.Collections.Generic;
using HSPKCS11Wrapper;
using HSSmartCardProcessor;
using HSUtils;
using Xunit;

namespace OTP11Proc.Tests
{
	public class PluginHandlerTests
	{
		[Fact]
		public void SetupGivesAnInitializedSingleInstanceUntilTearDown()
		{
			Assert.Equal(CommonReturnCode.S_OK, PluginHandler.SetupProcessor(Host.Settings(), out SCardProcessorPluginFlags flags));
			Assert.Equal(SCardProcessorPluginFlags.SingleInstance, flags);
			var processor = PluginHandler.GetProcessorInstance(null, null) as P11CSPKeyContainerOberthurProcessor;
			PKCS11Wrapper wrapper = processor.wrapper;
			Assert.True(wrapper.isInitialized);
			Assert.Same(processor, PluginHandler.GetProcessorInstance(null, null));
			object instance = processor;
			// Releasing the shared instance is not supported, so the test expects
			// E_FUNCTIONNOTSUPPORTED and relies on TearDownProcessor instead.
			Assert.Equal(CommonReturnCode.E_FUNCTIONNOTSUPPORTED, PluginHandler.ReleaseProcessorInstance(ref instance));

			Assert.Equal(CommonReturnCode.S_OK, PluginHandler.TearDownProcessor());
			Assert.False(wrapper.isInitialized);
			Assert.Null(PluginHandler.GetProcessorInstance(null, null));
		}

		[Fact]
		public void SetupRefusesMissingSettings()
		{
			// Tears down first so that a processor left by another test cannot make
			// GetProcessorInstance return non-null below.
			PluginHandler.TearDownProcessor();
			// Three refused cases: no dictionary at all, an empty one, and a P11LibraryPath that
			// is only white space; each must give E_BADARG, no flags and no instance.
			var settings = new Dictionary<string, string>[] { null, new Dictionary<string, string>(), new Dictionary<string, string>() { { "P11LibraryPath", " " } } };
			foreach (Dictionary<string, string> setting in settings)
			{
				Assert.Equal(CommonReturnCode.E_BADARG, PluginHandler.SetupProcessor(setting, out SCardProcessorPluginFlags flags));
				Assert.Equal((SCardProcessorPluginFlags)0, flags);
				Assert.Null(PluginHandler.GetProcessorInstance(null, null));
			}
		}
	}
}
