// Replaces the SDK's SmartCardInfo types: the card's features and its active applet definition.
using System.Collections.Generic;

namespace SmartCardInfo
{
	public interface IAppletInfo
	{
		int ID { get; }
		string Name { get; }
		int MaxKeyContainers { get; }
	}

	public class AppletInfo : IAppletInfo
	{
		public int ID { get; set; }
		public string Name { get; set; }
		public int MaxKeyContainers { get; set; }
	}

	public class AppletDefinition
	{
		public List<IAppletInfo> Applets { get; set; } = new List<IAppletInfo>();
	}

	public class CardFeatures
	{
		public AppletDefinition ActiveAppletDefinition { get; set; }
	}

	public class CardInfo
	{
		public CardFeatures CardFeatures { get; set; }
	}
}
