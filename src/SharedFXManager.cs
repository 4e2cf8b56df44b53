/*
 * Plays the shared visual effects that events ask for. Equip particles run on newly equipped item
 * meshes, and puffy-cloud reveal controllers run on avatars. Awake pre-instantiates pools of both,
 * and each pool grows whenever no inactive instance is free. The handlers are registered on
 * EventManager while the component is enabled and removed when it is disabled. In the equip path,
 * the shared tempSys field carries the chosen system from the pool search, or from
 * CreateEquipParticleSystem, to the code that plays it.
 */
using System.Collections.Generic;
using LEGO.Base;
using Random = UnityEngine.Random;
using UnityEngine;

namespace LEGO
{
    public class SharedFXManager : MonoBehaviour
    {
        [Header("Avatar Reveal")] 
        [SerializeField] private VFXAvatarRevealController vfxAvatarRevealControllerPrefab;
        /// <summary>
        /// A revealer is free for reuse only while its GameObject is inactive in the hierarchy.
        /// </summary>
        [SerializeField] private List<VFXAvatarRevealController> spawnedVFXRevealers = new List<VFXAvatarRevealController>();

        [Header("Hand Item Equip")] 
        [SerializeField] private ParticleSystem psItemEquipPrefab;
        /// <summary>
        /// This field is written by both CreateEquipParticleSystem and CreateParticlesForMesh, so
        /// its value is only meaningful right after one of them runs.
        /// </summary>
        private ParticleSystem tempSys;
        
        [SerializeField] private int poolSize = 3;
        private List<ParticleSystem> psEquipPool = new List<ParticleSystem>();

        private void Awake()
        {
            // poolSize fills both pools: with 3, Awake creates three inactive equip systems and
            // three inactive revealers.
            for (int i = 0; i < poolSize; i++)
            {
                CreateEquipParticleSystem();
                CreateRevealVFX();
            }
        }

        private void OnEnable()
        {
            EventManager.Instance.StartListening<MakePuffyCloudEvent>(MakePuffyCloud);
            EventManager.Instance.StartListening<TogglePSRevealMaskEvent>(OnTogglePSRevealMask);
            
            EventManager.Instance.StartListening<UseSharedFXEvent>(UseSharedFX);
            EventManager.Instance.StartListening<ItemChangedEvent>(OnItemChanged);
        }

        private void OnDisable()
        {
            EventManager.Instance.StopListening<MakePuffyCloudEvent>(MakePuffyCloud);
            EventManager.Instance.StopListening<TogglePSRevealMaskEvent>(OnTogglePSRevealMask);
            
            EventManager.Instance.StopListening<UseSharedFXEvent>(UseSharedFX);
            EventManager.Instance.StopListening<ItemChangedEvent>(OnItemChanged);
        } 
        private void OnApplicationQuit()
        {
            // Disabling the component here makes Unity call OnDisable, which removes all four
            // listeners.
            enabled = false;
        }

        private void OnItemChanged(ItemChangedEvent e)
        {
            var allRenderers = e.newItem.GetComponentsInChildren<SkinnedMeshRenderer>();
            for (int i = 0; i < allRenderers.Length; i++)
            {
                // Meshes whose names start with "Deco" get no equip particles. Each other skinned
                // mesh on the new item gets its own particle system.
                if (!allRenderers[i].name.StartsWith("Deco"))
                {
                    CreateParticlesForMesh(allRenderers[i]);
                }
            }
        }

        private void MakePuffyCloud(MakePuffyCloudEvent e)
        {
            VFXAvatarRevealController reveal = null;
            // The first inactive revealer is reused. If all are active, a new one is created and
            // added to the pool.
            for (int i = 0; i < spawnedVFXRevealers.Count; i++)
            {
                if (!spawnedVFXRevealers[i].gameObject.activeInHierarchy)
                {
                    reveal = spawnedVFXRevealers[i];
                    reveal.gameObject.SetActive(true);
                    break;
                }
            }

            if (reveal == null)
            {
                reveal = CreateRevealVFX();
                reveal.gameObject.SetActive(true);
            }

            reveal.ToggleRevealer(e.avatar);
        }
        
        private void OnTogglePSRevealMask(TogglePSRevealMaskEvent e)
        {
            // The mask toggle is sent to every revealer, including inactive ones.
            for (int i = 0; i < spawnedVFXRevealers.Count; i++)
            {
                spawnedVFXRevealers[i].TogglePSRevealMask(e.isOn);
            }
        }

        private void UseSharedFX(UseSharedFXEvent e)
        {
        }

        private void CreateParticlesForMesh(SkinnedMeshRenderer mesh)
        {
            tempSys = null;

            for (int i = 0; i < psEquipPool.Count; i++)
            {
                if (!psEquipPool[i].gameObject.activeInHierarchy)
                {
                    tempSys = psEquipPool[i];
                    break;
                }
            }

            if (tempSys == null)
            {
                // When the pool has no free system, CreateEquipParticleSystem leaves the new
                // instance in tempSys, so tempSys is non-null below. The new system is also added
                // to the pool.
                CreateEquipParticleSystem();
            }

            // This class never deactivates the system again, so it becomes reusable only once its
            // GameObject is inactive again.
            tempSys.gameObject.SetActive(true);
            // The system is stopped before the shape mesh is swapped, so Play restarts emission on
            // the new mesh.
            if (tempSys.isPlaying)
            {
                tempSys.Stop();
            }

            var shapeComponent = tempSys.shape;
            shapeComponent.skinnedMeshRenderer = mesh;
            tempSys.Play();
        }

        private void CreateEquipParticleSystem()
        {
            tempSys = Instantiate(psItemEquipPrefab);
            tempSys.gameObject.SetActive(false);
            psEquipPool.Add(tempSys);
        }

        private VFXAvatarRevealController CreateRevealVFX()
        {
             // Each revealer is spawned at the world origin with the prefab's rotation and starts
             // inactive.
             var reveal = Instantiate(vfxAvatarRevealControllerPrefab, Vector3.zero, vfxAvatarRevealControllerPrefab.transform.rotation);
             reveal.gameObject.SetActive(false);
             spawnedVFXRevealers.Add(reveal);
             return reveal;
        }
        


        /// <param name="ps"></param>
        /// <param name="isOn"></param>
        public static void ToggleParticles(ParticleSystem[] ps, bool isOn = true)
        {
            // A null or empty array does nothing.
            if(ps == null || ps.Length == 0)
            {
                return;
            }

            for (int i = 0; i < ps.Length; i++)
            {
                if(isOn)
                {
                    ps[i].Play();
                }
                else
                {
                    ps[i].Stop();
                }
            }
        }

        /// <param name="ps"></param>
        /// <param name="pos"></param>
        /// <param name="isOn"></param>
        public static void ToggleParticles(ParticleSystem[] ps, Vector3 pos, bool isOn = true)
        {
            // A null or empty array does nothing.
            if (ps == null || ps.Length == 0)
            {
                return;
            }

            for (int i = 0; i < ps.Length; i++)
            {
                if (isOn)
                {
                    // Each system is stopped, moved and played again so that its emission restarts
                    // at pos. When turning off, it is only stopped and stays where it is.
                    ps[i].Stop();
                    ps[i].transform.position = pos;
                    ps[i].Play();
                }
                else
                {
                    ps[i].Stop();
                }
            }
        }        
    }
}
