/*
 * Plays a one-shot UV scroll on every material under this object each time SetCursor is called,
 * then hides the object by default. SetCursor records each material with its starting offset and
 * scale, may apply textureScale, and starts ScrollOnce. OnScrollEnd then restores values or
 * deactivates the object. Calling SetCursor during a scroll, or disabling the object mid-scroll,
 * stops the scroll and puts the offsets back first, and the scales too when they were changed.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class Cursor : MonoBehaviour
{
    [Header("Target Texture Property")]
    [Tooltip("URP/HDRP: _BaseMap, Built-in: _MainTex")]
    public string textureProperty = "_BaseMap";

    [Tooltip("Скорость смещения по выбранной оси (UV единиц/сек)")]
    public float speed = 3f;

    [Tooltip("Длительность эффекта (сек). После — остановка/удаление.")]
    public float duration = 0.6f;

    [Header("Scroll")]
    [Tooltip("Ось смещения: U (по X) или V (по Y)")]
    public ScrollAxis axis = ScrollAxis.U;

    [Tooltip("Сбросить оффсеты к исходным значениям после анимации (если не удаляем объект)")]
    public bool resetOffsetsOnEnd = false;

    [Header("Texture Scale (Tiling)")]
    [Tooltip("Применить указанный скейл (tiling) при старте")]
    public bool applyTextureScaleOnStart = true;
    [Tooltip("Скейл (tiling) для текстуры. X=U, Y=V")]
    public Vector2 textureScale = Vector2.one;
    [Tooltip("Если меняли скейл при старте — откатить его в конце (к исходному)")]
    public bool resetScaleOnEnd = false;

    [Header("Finish")]
    [Tooltip("Удалить объект после завершения анимации")]
    public bool disableOnEnd = true;
    
    /// <summary>
    /// These are parallel lists: index i of each one refers to the same material.
    /// </summary>
    readonly List<Material> _mats = new List<Material>();
    readonly List<Vector2> _initialOffsets = new List<Vector2>();
    readonly List<Vector2> _initialScales = new List<Vector2>();

    public enum ScrollAxis { U, V }
    
    bool _isScrolling;

    public void SetCursor()
    {
        if (_isScrolling)
        {
            // A running scroll is cut short and its materials restored before the lists are
            // rebuilt, so the new starting values are the original ones rather than mid-scroll
            // ones.
            StopAllCoroutines();
            ResetMaterials();
        }
        
        _isScrolling = true;
        
        _mats.Clear();
        _initialOffsets.Clear();
        _initialScales.Clear();

        var rends = GetComponentsInChildren<Renderer>(true);
        foreach (var r in rends)
        {
            // Renderer.materials yields per-renderer instances, so these changes leave the shared
            // material assets alone.
            foreach (var mat in r.materials)
            {
                // When the configured property is missing, the field switches to _MainTex for this
                // material and all later ones, and it is never switched back.
                if (!mat.HasProperty(textureProperty))
                {
                    if (textureProperty != "_MainTex" && mat.HasProperty("_MainTex"))
                        textureProperty = "_MainTex";
                }

                // A material with neither property is still recorded with default values, which
                // keeps the lists aligned; the later loops skip it.
                var off = Vector2.zero;
                var scale = Vector2.one;

                if (mat.HasProperty(textureProperty))
                {
                    off = mat.GetTextureOffset(textureProperty);
                    scale = mat.GetTextureScale(textureProperty);
                }

                _mats.Add(mat);
                _initialOffsets.Add(off);
                _initialScales.Add(scale);
            }
        }

        if (applyTextureScaleOnStart)
        {
            for (int i = 0; i < _mats.Count; i++)
            {
                var m = _mats[i];
                if (m != null && m.HasProperty(textureProperty))
                {
                    m.SetTextureScale(textureProperty, textureScale);
                }
            }
        }

        StartCoroutine(ScrollOnce());
    }

    IEnumerator ScrollOnce()
    {
        float t = 0f;
        // The offset is speed times elapsed time, clamped to ±0.5 and added to the starting value,
        // not accumulated. Example: with speed 3 and duration 0.6, it reaches 0.5 after about 0.17
        // s and holds there.
        var axisIndex = (axis == ScrollAxis.U) ? 0 : 1;

        while (t < duration)
        {
            t += Time.deltaTime;
            
            var outputValue = speed * t;
            outputValue = Mathf.Clamp(outputValue, -0.5f, 0.5f);
            
            Debug.Log($"Offset {outputValue}");
            
            for (int i = 0; i < _mats.Count; i++)
            {
                var m = _mats[i];
                if (m != null && m.HasProperty(textureProperty))
                {
                    var off = _initialOffsets[i];
                    if (axisIndex == 0)
                        off.x = _initialOffsets[i].x + outputValue;
                    else
                        off.y = _initialOffsets[i].y + outputValue;

                    m.SetTextureOffset(textureProperty, off);
                }
            }
            yield return null;
        }
        
        OnScrollEnd();
    }
    
    /// <summary>
    /// Restoring here only matters when the object stays active. With disableOnEnd,
    /// SetActive(false) runs while _isScrolling is still true, so OnDisable restores the offsets,
    /// and the scales when applyTextureScaleOnStart is set.
    /// </summary>
    void OnScrollEnd()
    {
        if (resetOffsetsOnEnd && !disableOnEnd)
        {
            for (int i = 0; i < _mats.Count; i++)
            {
                var m = _mats[i];
                if (m != null && m.HasProperty(textureProperty))
                    m.SetTextureOffset(textureProperty, _initialOffsets[i]);
            }
        }

        if (resetScaleOnEnd && applyTextureScaleOnStart && !disableOnEnd)
        {
            for (int i = 0; i < _mats.Count; i++)
            {
                var m = _mats[i];
                if (m != null && m.HasProperty(textureProperty))
                    m.SetTextureScale(textureProperty, _initialScales[i]);
            }
        }

        if (disableOnEnd)
            gameObject.SetActive(false);

        _isScrolling = false;
    }

    /// <summary>
    /// Scale is restored only when SetCursor changed it.
    /// </summary>
    void ResetMaterials()
    {
        for (int i = 0; i < _mats.Count; i++)
        {
            var m = _mats[i];
            if (m != null && m.HasProperty(textureProperty))
            {
                m.SetTextureOffset(textureProperty, _initialOffsets[i]);
                if (applyTextureScaleOnStart)
                {
                    m.SetTextureScale(textureProperty, _initialScales[i]);
                }
            }
        }
    }
    
    /// <summary>
    /// Deactivating mid-scroll ends the effect and restores the materials, so the next SetCursor
    /// starts from the original values.
    /// </summary>
    private void OnDisable()
    {
        if (_isScrolling)
        {
            StopAllCoroutines();
            ResetMaterials();
            _isScrolling = false;
        }
    }
}
