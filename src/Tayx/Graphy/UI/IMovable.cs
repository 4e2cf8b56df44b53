namespace Tayx.Graphy.UI
{
	/// <summary> Interface for a graph module that can change its position </summary>
	public interface IMovable
	{

		/// <summary>
		/// Sets a new position
		/// </summary>
		/// <param name="newModulePosition"> The position the module will be moved to </param>
		void SetPosition(GraphyManager.ModulePosition newModulePosition);
	}
}
