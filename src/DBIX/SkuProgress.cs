using System.Collections.Generic;
using UnityEngine;

namespace LEGO.DBIX
{
	[System.Serializable]
	public class SkuProgress
	{
		public string skuId;
		public List<SubmodelProgress> submodelsProgressList;
		//all opened bags list for current sku. Every skuProgress has own progress for this param
		public List<int> openedBagsList;
		/// <summary>
		/// A value of -1 means no bag has been opened.
		/// </summary>
		public int lastBagOpened = -1;

		public SkuProgress(Model.SkuDraft skuDraft)
		{
			skuId = skuDraft.SkuId;
			submodelsProgressList = new List<SubmodelProgress>();
			for (int i = 0; i < skuDraft.Submodels.Count; i++)
			{
				submodelsProgressList.Add(new SubmodelProgress(skuDraft.Submodels[i]));
			}
		}

		public SubmodelProgress GetSubmodel(Model.Submodel submodel)
		{
			for (int i = 0; i < submodelsProgressList.Count; i++)
			{
				if (submodelsProgressList[i].submodelName.Equals(submodel.Name))
				{
					return submodelsProgressList[i];
				}
			}
			return null;
		}

		//this function is responsible for adding a new submodel and path that have been added in the new version of the app.
		//and remove s the path and model from the current version of the app that doesn't exist in the new version any longer.
		public void ValidateData(Model.SkuDraft skuDraft)
		{
			for (int i = 0; i < skuDraft.Submodels.Count; i++)
			{
				if (GetSubmodel(skuDraft.Submodels[i]) == null)
				{
					SubmodelProgress subModelProgress = new SubmodelProgress(skuDraft.Submodels[i]);
					submodelsProgressList.Add(subModelProgress);
				}
			}
			List<SubmodelProgress> removeSubmodelsList = new List<SubmodelProgress>();
			for (int i = 0; i < submodelsProgressList.Count; i++)
			{
				bool shouldRemove = true;
				for (int j = 0; j < skuDraft.Submodels.Count; j++)
				{
					if (skuDraft.Submodels[j].Name.Equals(submodelsProgressList[i].submodelName))
					{
						submodelsProgressList[i].ValidateData(skuDraft.Submodels[j]);
						shouldRemove = false;
						break;
					}
				}
				if (shouldRemove)
				{
					removeSubmodelsList.Add(submodelsProgressList[i]);
				}
			}
			foreach (SubmodelProgress submodel in removeSubmodelsList)
			{
				submodelsProgressList.Remove(submodel);
			}
			// Removals are collected first, because removing during the index loop would skip
			// entries.
			removeSubmodelsList.Clear();
		}

		public bool IsBagOpened(int bagId)
		{
			// A bag counts as opened only when it is in the list and at least one further
			// condition holds: the submodel is done, the bag was the last one opened, or simple
			// bag logic is on.
			bool simpleBagLogic = DbixApplication.Instance.DbixAppConfig.UseSimpleBagLogic;
			bool subModelCompleted = DbixApplication.Instance.BiProgressTracker.GetSubmodelProgress(DbixApplication.Instance.Submodel).IsSubmodelCompleted();
			bool subModelCompletedBefore = DbixApplication.Instance.BiProgressTracker.GetSubmodelProgress(DbixApplication.Instance.Submodel).IsSubmodelCompletedBefore();
			bool checkLastOpenedBag = lastBagOpened == bagId;

			if (openedBagsList != null)
			{
				if	(
					(openedBagsList.Contains(bagId)) && 
					(subModelCompleted || subModelCompletedBefore || checkLastOpenedBag || simpleBagLogic)
					)
				{
					return true;
				}
				else
				{
					return false;
				}			
			}
			return false;
		}

		public void BagOpened(int bagId)
		{
			if (openedBagsList == null)
			{
				openedBagsList = new List<int>();
			}
			if (!openedBagsList.Contains(bagId))
			{
				openedBagsList.Add(bagId);
			}
			// A repeated open adds no duplicate to the list but still becomes the last opened bag.
			lastBagOpened = bagId;
		}

		public void ClearBags()
		{
			if (openedBagsList != null)
			{
				openedBagsList.Clear();
			}
			lastBagOpened = -1;
		}
	}

	[System.Serializable]
	public class SubmodelProgress
	{
		public string submodelName;
		public bool playedCompletedAnimation;
		public List<PathProgress> pathsProgressList;
		/// <summary>
		/// This field is not serialized, so it resets on reload. It is set only as a side effect of
		/// IsSubmodelCompleted returning true.
		/// </summary>
		private bool completedBefore = false;

		public SubmodelProgress(Model.Submodel submodel)
		{
			submodelName = submodel.Name;
			playedCompletedAnimation = false;
			pathsProgressList = new List<PathProgress>();
			for (int i = 0; i < submodel.Paths.Count; i++)
			{
				pathsProgressList.Add(new PathProgress(submodel.Paths[i]));
			}
		}

		public PathProgress GetPath(Model.Submodel.Path path)
		{
			for (int i = 0; i < pathsProgressList.Count; i++)
			{
				if (pathsProgressList[i].pathName.Equals(path.PathName))
				{
					return pathsProgressList[i];
				}
			}
			return null;
		}

		//this function is responsible for adding a new bagset and path that have been added in the new version of the app.
		//and remove s the path and model from the current version of the app that doesn't exist in the new version any longer.
		public void ValidateData(Model.Submodel submodel)
		{
			for (int i = 0; i < submodel.Paths.Count; i++)
			{
				if (GetPath(submodel.Paths[i]) == null)
				{
					PathProgress pathProgress = new PathProgress(submodel.Paths[i]);
					pathsProgressList.Add(pathProgress);
				}
			}
			List<PathProgress> removePathList = new List<PathProgress>();
			for (int i = 0; i < pathsProgressList.Count; i++)
			{
				bool shouldRemove = true;
				for (int j = 0;j < submodel.Paths.Count;j++)
				{
					if (submodel.Paths[j].PathName.Equals(pathsProgressList[i].pathName))
					{
						shouldRemove = false;
						break;
					}
				}
				if (shouldRemove)
				{
					removePathList.Add(pathsProgressList[i]);
				}
			}
			foreach(PathProgress path in removePathList)
			{
				pathsProgressList.Remove(path);
			}
			removePathList.Clear();
		}

		public bool IsSubmodelCompleted()
		{
			// A submodel with no paths counts as completed.
			for (int i = 0; i < pathsProgressList.Count; i++)
			{
				if (!pathsProgressList[i].Completed)
				{
					return false;
				}
			}
			completedBefore = true;
			return true;
		}

		public bool IsSubmodelCompletedBefore()
		{
			return completedBefore;
		}

		public void ResetProgress()
		{
			playedCompletedAnimation = false;
		}
	}

	[System.Serializable]
	public class PathProgress
	{
		public int savedStep;
		public int totalSteps = 1;
		public string pathName;
		[System.NonSerialized]
		public bool playedCompletedAnimation;

		/// <summary>
		/// The parameterless constructor is used when reading from JSON. It sets the flag, which is
		/// not serialized anyway.
		/// </summary>
		public PathProgress()
		{
			//A patch for a bug with default value and json reading
			playedCompletedAnimation = true;
		}

		public PathProgress(Model.Submodel.Path path)
		{
			pathName = path.PathName;
			playedCompletedAnimation = true;
		}

		/// <summary>
		/// Completed needs an exact match with totalSteps, and totalSteps of 0 makes Progress
		/// divide by zero.
		/// </summary>
		public bool Completed { get { return savedStep == totalSteps; } }
		public float Progress { get { return (float)savedStep / (float)totalSteps; } }
		public int SavedStep { get { return savedStep; } }
		public int TotalSteps { get { return totalSteps; } set { totalSteps = value; } }

		/// <summary>
		/// saves the total max step for this path and submodel
		/// </summary>
		/// <returns>Returns true in case of updating the max progress step or false</returns>
		public bool SetReachedStep(int step)
		{
			// Progress only moves forward, and it is saved only when it changes.
			if (step > savedStep)
			{
				savedStep = step;
				DbixApplication.Instance.BiProgressTracker.SaveSkuProgress();
				return true;
			}
			return false;
		}

		public void ResetProgress()
		{
			playedCompletedAnimation = false;
			savedStep = 0;
		}
	}
}
