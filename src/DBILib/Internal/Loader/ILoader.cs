using System.Xml;

namespace LEGO.DBILib.Internal.Loader
{
	/// <summary>
	/// The interface for parsing LXFML data into all the DBI model classes.
	/// </summary>
	internal interface ILoader
	{
		/// <summary>
		/// Both methods parse from the same LXFML node, one into a Model and the other into a
		/// BuildingInstruction.
		/// </summary>
		Model CreateModel(XmlNode lxfml);
		BuildingInstruction CreateBuildingInstruction(XmlNode lxfml);
	}
}
