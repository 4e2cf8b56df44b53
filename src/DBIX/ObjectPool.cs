/*
 * Reuses instances of a prefab's component instead of creating a new one each time. An object is
 * available when it is inactive in the hierarchy and not in the locked list. GetFirstAvailable
 * activates the first available object, or instantiates a new one when none is free, so the pool
 * only grows. Callers return an object by deactivating it and, if it was locked, by calling
 * UnlockObject. ReleasePool destroys every pooled object.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LEGO.DBIX
{
    public class ObjectPool<T> where T : MonoBehaviour
    {

        private T mPrefab;

        private List<T> mObjectPoolList;

        /// <summary>
        /// Locked objects stay reserved even while inactive, until UnlockObject removes them.
        /// </summary>
        private List<T> mLockedObjectsList;

        public ObjectPool(T prefab)
        {
            mPrefab = prefab;
            mObjectPoolList = new List<T>();
            mLockedObjectsList = new List<T>();
        }

        public ObjectPool(T prefab, int initialSize)
        {
            mPrefab = prefab;
            mObjectPoolList = new List<T>();
            mLockedObjectsList = new List<T>();
            PopulatePool(initialSize);
        }

        public T GetFirstAvailable(bool locked = false)
        {
            // A linear scan from the front, so earlier objects are reused first.
            for (int i = 0; i < mObjectPoolList.Count; i++)
            {
                // activeInHierarchy is false when an inactive parent hides the object, so such an
                // object also counts as free.
                if (!mObjectPoolList[i].gameObject.activeInHierarchy && !IsObjectLocked(mObjectPoolList[i]))
                {
                    mObjectPoolList[i].gameObject.SetActive(true);
                    if(locked)
                    {
                        SetObjectLocked(mObjectPoolList[i]);
                    }
                    return mObjectPoolList[i];
                }
            }

            //Didn't find any available, create a new one and add it to the pool
            T newObject = GameObject.Instantiate(mPrefab).GetComponent<T>();
            mObjectPoolList.Add(newObject);
            if (locked)
            {
                SetObjectLocked(newObject);
            }
            newObject.gameObject.SetActive(true);
            return newObject;
        }

        private bool IsObjectLocked(T lockedObject)
        {
            if (mLockedObjectsList.Contains(lockedObject))
            {
                return true;
            }
            return false;
        }

        private void SetObjectLocked(T lockedObject)
        {
            // The check keeps each object in the locked list at most once.
            if(!mLockedObjectsList.Contains(lockedObject))
            {
                mLockedObjectsList.Add(lockedObject);
            }
        }

        public void UnlockObject(T lockedObject)
        {
            if(mLockedObjectsList.Contains(lockedObject))
            {
                mLockedObjectsList.Remove(lockedObject);
            }
        }

        public int GetPoolSize()
        {
            return mObjectPoolList.Count;
        }

        public void PopulatePool(int nrOfObjects)
        {
            // A count of zero or less adds nothing. Each new instance starts inactive, so it is
            // immediately available.
            for (int i = 0; i < nrOfObjects; i++)
            {
                T newObject = GameObject.Instantiate(mPrefab).GetComponent<T>();
                mObjectPoolList.Add(newObject);
                newObject.gameObject.SetActive(false);
            }
        }

        public void ReleasePool()
        {
            // Destroys each pooled object, including ones still in use, and empties the pool list.
            foreach(T entry in mObjectPoolList)
            {
                GameObject.Destroy(entry.gameObject);
            }
            mObjectPoolList.Clear();
        }
    }
}
