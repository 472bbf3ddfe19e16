/*
 * Keeps the held amalgamator and crafted items looking right by rewriting renderer state each
 * frame, after scripts at the default execution order have run. Each visual component gathers its
 * renderers once in Awake and reapplies its values in LateUpdate. AwakenedAmalgamatorColorFilter
 * steps aside when a CubeHandSpriteOverride sits on the same object, and CraftedItemColorFilter
 * runs later still at order 10002. The remaining small components hold data for the patches or
 * clean up a linked template, and StringMatching supplies the case-insensitive name test used when
 * filtering renderers.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// Order 10000 makes LateUpdate run after scripts at the default order, so the filters are applied
/// over whatever those scripts set this frame.
/// </summary>
[UnityEngine.DefaultExecutionOrder(10000)]
public sealed class AwakenedAmalgamatorColorFilter : UnityEngine.MonoBehaviour
{
    private UnityEngine.SpriteRenderer[] animatedSprites;
    private UnityEngine.Renderer[] animatedModels;

    private void Awake()
    {
        // Inactive children are included so renderers that become visible later are already in the
        // lists.
        var allSprites = this.GetComponentsInChildren<UnityEngine.SpriteRenderer>(true);
        var filteredSprites = new System.Collections.Generic.List<UnityEngine.SpriteRenderer>(allSprites.Length);
        foreach (UnityEngine.SpriteRenderer sprite in allSprites)
        {
            // GetComponentInParent checks this object and its ancestors, so any sprite under a
            // Hand_SpriteController is left alone.
            if (sprite.GetComponentInParent<Hand_SpriteController>() == null)
            {
                filteredSprites.Add(sprite);
            }
        }
        this.animatedSprites = filteredSprites.ToArray();

        var allRenderers = this.GetComponentsInChildren<UnityEngine.Renderer>(true);
        var models = new System.Collections.Generic.List<UnityEngine.Renderer>();
        foreach (UnityEngine.Renderer renderer in allRenderers)
        {
            // Sprite renderers are excluded here so each renderer lands in exactly one list and
            // gets one filter per frame.
            if (!(renderer is UnityEngine.SpriteRenderer))
            {
                models.Add(renderer);
            }
        }
        this.animatedModels = models.ToArray();
    }

    private void LateUpdate()
    {
        // When the sprite override is present it owns this item's look, and running these filters
        // as well would overwrite it.
        if (this.GetComponent<CubeHandSpriteOverride>() != null) return;

        foreach (UnityEngine.Renderer renderer in this.animatedModels)
        {
            AwakenedAmalgamator.ApplyModelColorFilter(renderer);
        }
        foreach (UnityEngine.SpriteRenderer renderer in this.animatedSprites)
        {
            AwakenedAmalgamator.ApplyColorFilter(renderer);
        }
    }
}
/// <summary>
/// Replaces the sprite, color and scale of the held item's renderers
/// every frame, either on one target renderer or on all eligible ones.
/// </summary>
[UnityEngine.DefaultExecutionOrder(10000)]
public sealed class CubeHandSpriteOverride : UnityEngine.MonoBehaviour
{
    public UnityEngine.Sprite Sprite;
    public UnityEngine.SpriteRenderer TargetRenderer;
    public UnityEngine.Color Color = UnityEngine.Color.white;
    public float Size = 1f;
    private UnityEngine.SpriteRenderer[] renderers;
    private UnityEngine.Vector3[] baseScales;
    private UnityEngine.Vector3 targetBaseScale;

    private void Awake()
    {
        // The target's base scale is captured only if TargetRenderer is already assigned when
        // Awake runs, and LateUpdate multiplies this stored value.
        if (this.TargetRenderer != null)
        {
            this.targetBaseScale = this.TargetRenderer.transform.localScale;
        }
        // Skip hand sprites and renderers whose object name contains "sprite".
        var all = this.GetComponentsInChildren<UnityEngine.SpriteRenderer>(true);
        var filtered = new System.Collections.Generic.List<UnityEngine.SpriteRenderer>();
        foreach (UnityEngine.SpriteRenderer renderer in all)
        {
            // A name such as "HandSprite" is excluded too, since the test is a case-insensitive
            // substring search.
            if (renderer.GetComponentInParent<Hand_SpriteController>() == null
                && !StringMatching.ContainsInsensitive(
                    renderer.gameObject.name,
                    "sprite"))
            {
                filtered.Add(renderer);
            }
        }
        this.renderers = filtered.ToArray();
        // Base scales are stored in the same order as the renderers array, so index i always pairs
        // a renderer with its own starting scale.
        this.baseScales = new UnityEngine.Vector3[this.renderers.Length];
        for (int i = 0; i < this.renderers.Length; i++)
        {
            this.baseScales[i] = this.renderers[i].transform.localScale;
        }
    }
    private void LateUpdate()
    {
        // A set TargetRenderer takes priority, and the general renderer list is then ignored
        // entirely.
        if (this.TargetRenderer != null)
        {
            this.TargetRenderer.sprite = this.Sprite;
            this.TargetRenderer.color = this.Color;
            // Scaling from the stored base rather than the current scale keeps it from
            // compounding: a base of (1,1,1) with Size 2 gives (2,2,2) every frame, not 2, then 4,
            // then 8.
            this.TargetRenderer.transform.localScale =
                this.targetBaseScale * this.Size;
            return;
        }
        for (int i = 0; i < this.renderers.Length; i++)
        {
            UnityEngine.SpriteRenderer renderer = this.renderers[i];
            // Renderers destroyed since Awake compare equal to null in Unity and are skipped.
            if (renderer == null) continue;
            renderer.sprite = this.Sprite;
            renderer.color = this.Color;
            renderer.transform.localScale = this.baseScales[i] * this.Size;
        }
    }
}
/// <summary>
/// Small string helpers shared by the setup and crafted-item patches.
/// </summary>
public static class StringMatching
{
    public static bool ContainsInsensitive(
        this string source,
        string value)
    {
        // Null on either side yields false instead of throwing; OrdinalIgnoreCase compares
        // characters without culture rules, so "Sprite_01" contains "sprite".
        return source != null
            && value != null
            && source.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
/// <summary>
/// Order 10002 puts this LateUpdate after the 10000-order components, so its sprite tint is the
/// last one written each frame.
/// </summary>
[UnityEngine.DefaultExecutionOrder(10002)]
public sealed class CraftedItemColorFilter : UnityEngine.MonoBehaviour
{
    public UnityEngine.Color Color = UnityEngine.Color.white;
    public float SpriteTintStrength = 1f;
    UnityEngine.SpriteRenderer[] sprites;
    UnityEngine.Renderer[] models;
    void Awake()
    {
        var allSprites = GetComponentsInChildren<UnityEngine.SpriteRenderer>(true);
        var visualSprites = new System.Collections.Generic.List<UnityEngine.SpriteRenderer>(allSprites.Length);
        foreach (UnityEngine.SpriteRenderer sprite in allSprites)
        {
            // Unlike the other filters this checks only the sprite's own object, so sprites below
            // a Hand_SpriteController are still tinted.
            if (sprite.GetComponent<Hand_SpriteController>() == null) visualSprites.Add(sprite);
        }
        this.sprites = visualSprites.ToArray();
        // All renderers are kept, sprites included; Apply skips the sprite ones when it sets
        // material colors.
        this.models = GetComponentsInChildren<UnityEngine.Renderer>(true);
    }
    public void Apply()
    {
        // Apply can be called before Unity has run Awake, for example on an inactive object, so
        // the lists are built on demand.
        if (this.sprites == null || this.models == null) Awake();
        foreach (UnityEngine.SpriteRenderer sprite in this.sprites)
            if (sprite != null)
                sprite.color = UnityEngine.Color.Lerp(
                    UnityEngine.Color.white,
                    this.Color,
                    this.SpriteTintStrength);
        foreach (UnityEngine.Renderer renderer in this.models)
        {
            if (renderer == null || renderer is UnityEngine.SpriteRenderer) continue;
            // In Unity, renderer.materials returns this renderer's own material instances, so the
            // colors set here affect only this renderer.
            foreach (UnityEngine.Material material in renderer.materials)
            {
                // Each of the three common shader color properties is set only if the material has
                // it, covering shaders that name their main color differently.
                if (material.HasProperty("_Color")) material.SetColor("_Color", this.Color);
                if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", this.Color);
                if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", this.Color);
            }
        }
    }
    void LateUpdate()
    {
        // Only sprite colors are refreshed every frame; material colors are written just when
        // Apply is called.
        foreach (UnityEngine.SpriteRenderer sprite in this.sprites)
            if (sprite != null)
                sprite.color = UnityEngine.Color.Lerp(
                    UnityEngine.Color.white,
                    this.Color,
                    this.SpriteTintStrength);
    }
}

/// <summary>
/// Destroys the linked template object when this hand item is destroyed
/// while it has no hand.
/// </summary>
public sealed class VariantPitonTemplate : UnityEngine.MonoBehaviour
{
    public UnityEngine.GameObject Template;

    private void OnDestroy()
    {
        HandItem handItem = this.GetComponent<HandItem>();
        // The template is destroyed only when the hand item exists and has no hand; destruction
        // while held leaves the template in place.
        if (this.Template != null
            && handItem != null
            && handItem.hand == null)
        {
            UnityEngine.Object.Destroy(this.Template);
        }
    }
}

/// <summary>
/// Temporary spawn protection: damage triggers on this object do nothing
/// until DamageEnabledAt.
/// </summary>
public sealed class AmalgamatorRatKingSpawnGrace : UnityEngine.MonoBehaviour
{
    /// <summary>
    /// The damage-trigger prefix compares this against Time.time, so triggers on this object or
    /// below it deal no damage until that time is reached.
    /// </summary>
    public float DamageEnabledAt;
}

public sealed class CraftedVariantTemplate : UnityEngine.MonoBehaviour
{
    public string Signature;
}
