namespace Tayx.Graphy.UI
{
	/// <summary> Interface for a graph module that can change its states </summary>
	public interface IModifiableState
	{
        /// <summary>
		/// Sets a new state
		/// </summary>
		/// <param name="newState"> The new state that will be applied </param>
		/// <param name="silentUpdate">When enabled, module's UI will not be updated</param>
        void SetState(GraphyManager.ModuleState newState, bool silentUpdate);
	}
}
