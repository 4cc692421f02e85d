/*
 * Moves a reveal plane along its local z axis as a cloak value eases toward 1 when cloaked and
 * toward 0 otherwise. Every LateUpdate it passes the plane's world position and facing to
 * instanced materials on the mesh. Awake makes one material instance per distinct material name
 * and shares it across renderers. ForceCloak lets callers jump the value past its range.
 */
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace FreddyEnemy.Utils;

public class CloakTest : MonoBehaviour
{
    public Transform revealPlane;

    public Transform meshParent;

    private List<Renderer> renderers;
    
    private List<Material> sharedMaterials = new List<Material>();
    private List<Material> instancedMaterials = new List<Material>();

    [SerializeField] private bool isCloaked;
    [SerializeField] private float cloakAmount = 0;

    public void TriggerCloak(bool cloak)
    {
        isCloaked = cloak;
    }

    public void ForceCloak(bool cloak)
    {
        // Setting ±5 makes Clamp01 pin the plane to an end at once. If the target is on the other
        // side, the value must first ease back inside 0–1 before the plane moves, which holds it
        // there briefly.
        cloakAmount = cloak ? 5f : -5f;
    }

    void Update()
    {
        if (isCloaked)
        {
            // Each frame this closes about 2·deltaTime of the remaining gap (about 3% at 60 fps).
            // The snap below stops the approach from creeping forever.
            cloakAmount = Mathf.Lerp(cloakAmount, 1f, Time.deltaTime * 2f);
            if (cloakAmount > 0.99f) cloakAmount = 1;
        }
        else
        {
            cloakAmount = Mathf.Lerp(cloakAmount, 0f, Time.deltaTime * 2f);
            if (cloakAmount < 0.01f) cloakAmount = 0;
        }

        // The clamped amount maps to local z from -1 to 1. For example, 0.5 gives z 0.
        Vector3 offsetPosition = Vector3.Lerp(-Vector3.forward, Vector3.forward, Mathf.Clamp01(cloakAmount));
        
        revealPlane.localPosition = offsetPosition;
    }

    void Awake()
    {
        renderers = new List<Renderer>();

        // Find all renderers on hierarchy
        if (meshParent) renderers.AddRange(meshParent.GetComponentsInChildren<Renderer>(true));
        
        // Replace all cached materials with the instanced ones we're setting up
        foreach (var r in renderers)
        {
            Material o = null;
            foreach (var m in sharedMaterials)
            {
                // Renderers are matched by the name of their first material. A name seen before
                // gets the existing instance instead of a new copy.
                if (r.sharedMaterial.name == m.name)
                {
                    o = m;
                    r.sharedMaterial = instancedMaterials[sharedMaterials.IndexOf(m)];
                }
            }

            if (!o) {
                o = r.sharedMaterial;
                sharedMaterials.Add(o);
                // Reading r.material creates this renderer's own copy and assigns it to the
                // renderer, so writes go to that copy and not to the shared asset.
                instancedMaterials.Add(r.material);
            }
        }
    }

    /// <summary>
    /// Runs after Update has moved the plane, so shaders get this frame's position.
    /// </summary>
    private void LateUpdate()
    {
        foreach (var m in instancedMaterials)
        {
            m.SetVector("_PlanePosition", revealPlane.transform.position);
            m.SetVector("_PlaneNormal", revealPlane.transform.forward);
        }
    }
}
