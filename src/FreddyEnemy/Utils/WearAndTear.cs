/*
 * Shows damage on the enemy mesh. Awake instances the non-particle materials once per name, the
 * same way CloakTest does. OnHurt turns the enemy's health fraction into a shader wear value. It
 * also switches each wear object on or off against its own health threshold.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FreddyEnemy.Utils;

public class WearAndTear : MonoBehaviour
{
    public Enemy controller;
    public Transform meshParent;
    public List<GameObject> wearObjects = new List<GameObject>();
    public List<float> wearObjectsHealthBelow = new List<float>();
        
    private List<Renderer> renderers;
    
    private List<Material> sharedMaterials = new List<Material>();
    private List<Material> instancedMaterials = new List<Material>();

    void Awake()
    {
        renderers = new List<Renderer>();

        // Find all renderers on hierarchy
        if (meshParent) renderers.AddRange(meshParent.GetComponentsInChildren<Renderer>(true));

        // Replace all cached materials with the instanced ones we're setting up
        foreach (var r in renderers)
        {
            // If particle skip
            if (r is ParticleSystemRenderer) continue;
                
            Material o = null;
            foreach (var m in sharedMaterials)
            {
                if (r.sharedMaterial.name == m.name)
                {
                    o = m;
                    r.sharedMaterial = instancedMaterials[sharedMaterials.IndexOf(m)];
                }
            }

            if (!o)
            {
                o = r.sharedMaterial;
                sharedMaterials.Add(o);
                instancedMaterials.Add(r.material);
            }
        }
    }

    public void OnHurt()
    {
        // The float cast makes this a fractional division. For example, 50 of 100 gives 0.5.
        var healthPercentage = controller.Health.healthCurrent / (float)controller.Health.health;
            
        foreach (var m in instancedMaterials)
        {
            // Full health gives -1 and zero health gives 0.1. At 0.5 health the value is -0.45.
            var wb = Mathf.Lerp(-1f, 0.1f, 1f - healthPercentage);
            m.SetFloat("_WearBalance", wb);
        }

        foreach (var o in wearObjects)
        {
            // wearObjectsHealthBelow is matched by index and must be at least as long as
            // wearObjects. IndexOf returns the first match, so a duplicated object always uses the
            // first threshold. An object shows only once health is strictly below its threshold.
            o.SetActive(healthPercentage < wearObjectsHealthBelow[wearObjects.IndexOf(o)]);
        }
    }
}
