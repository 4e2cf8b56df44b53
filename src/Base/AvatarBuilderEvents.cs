/*
 * Defines GameEvent subclasses whose public fields carry each event's data; several of them drive
 * the tutorial component.
 */
using LEGO.AB.Model;
using UnityEngine;
using Avatar = LEGO.AB.Model.Avatar;

namespace LEGO.Base
{
	public class ChangeStateEvent<T> : GameEvent
	{
		/// <summary>
		/// ABTutorial listens for ChangeStateEvent&lt;TutorialState&gt; and ignores it once the
		/// tutorial has finished.
		/// </summary>
		public T state;

		public ChangeStateEvent(T newGameState)
		{
			this.state = newGameState;
		}
	}

	public class ToggleTutorialCanvasEvent : GameEvent
	{
		/// <summary>
		/// True shows and false hides the tutorial and world-space canvas groups in ABTutorial.
		/// </summary>
		public bool on;

		public ToggleTutorialCanvasEvent(bool on)
		{
			this.on = on;
		}
	}

	public class MoveWorldSpaceCanvasTutorialEvent : GameEvent
	{
		public Avatar active;

		public MoveWorldSpaceCanvasTutorialEvent(Avatar active)
		{
			this.active = active;
		}
	}

	public class OnInitABTutorialEvent : GameEvent
	{
		/// <summary>
		/// ABTutorial starts its tutorial with arrows only when this is true.
		/// </summary>
		public bool on;

		public OnInitABTutorialEvent(bool on)
		{
			this.on = on;
		}
	}

	public class OnInitGhostABTutorialEvent : GameEvent
	{
	}

	public class MakePuffyCloudEvent : GameEvent
	{
		public Avatar avatar;

		public MakePuffyCloudEvent(Avatar avatar)
		{
			this.avatar = avatar;
		}
	}

	public class TogglePSRevealMaskEvent : GameEvent
	{
		public bool isOn;

		public TogglePSRevealMaskEvent(bool isOn)
		{
			this.isOn = isOn;
		}
	}

	public class UseSharedFXEvent : GameEvent
	{
		public SharedFXType sharedFXType;

		public Vector3 posFX;

		/// <summary>
		/// Leaves sharedFXType at its zero value and posFX at Vector3.zero.
		/// </summary>
		public UseSharedFXEvent()
		{
		}

		public UseSharedFXEvent(SharedFXType sharedFX, Vector3 pos)
		{
			sharedFXType = sharedFX;
			posFX = pos;
		}
	}

	public class ItemChangedEvent : GameEvent
	{
		public EquippedItem newItem;
		public ItemChangedEvent(EquippedItem newItem)
		{
			this.newItem = newItem;
		}
	}

	public class OnSetProfileURLEvent : GameEvent
	{
	}
}
