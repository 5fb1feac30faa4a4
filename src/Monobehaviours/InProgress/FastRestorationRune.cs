using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;
using Object = UnityEngine.Object;

namespace ValheimMod.Monobehaviours.InProgress;

/// <summary>
/// The radius is networked through ZNetView, so size changes made through setSize need to reach
/// other clients.
/// </summary>
public class FastRestorationRune : MonoBehaviour, ZNetViewHook, ResizableRune
{
    public float effectRadius;
    
    
    // should we increase radius up for a certain amount or down to a certain amount?
    private float adjustmentSpeed;
    private float minAdjust;

    // should we be repainting over the rendertextures constantly?
    private float repaintSpeed;

    // cache for terrain detection
    private TerrainHolder terrainHolder;
    
    private ZNetView nview;


    public void PostZNetViewAwake(ZNetView view)
    {
        nview = view;
    }

    // ResizableRune implementation
    public void setSize(float size)
    {
        // This sets only the target radius. currentRadius is the shown radius and is tracked
        // separately.
        effectRadius = size;
        if (nview != null && nview.IsOwner())
        {
            nview.GetZDO().Set(BASE_RADIUS_KEY, size);
        }
    }

    public float getSize()
    {
        return effectRadius;
    }

    // VFX
    private float currentRadius;
    private GameObject glowVFX;
    private List<MeshRenderer> glowVFXRenderers = new();
    private long framesSincePropagatingTerrain = 0;
    private float ringWidth;
    private float edgeSize;
    private float vfxRadius;

    /// <summary>
    /// Key names under which the target and current radii are stored. Renaming either one breaks
    /// values that were already saved.
    /// </summary>
    private const string BASE_RADIUS_KEY = "effectRadius";
    private const string CURRENT_RADIUS_KEY = "currentRadius";
    
}
