/*
 * Scrolls the texture of every material under this object once, starting the first time the object
 * is enabled, then by default destroys the object. OnEnable records each material with its
 * starting offset and scale, may apply textureScale, and starts ScrollOnce. ScrollOnce moves the
 * offsets and at the end either restores them or destroys the object. OnDestroy then destroys the
 * material instances.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class UVScrollOnce : MonoBehaviour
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
    public bool destroyOnEnd = true;

    public enum ScrollAxis { U, V }

    readonly List<Material> _mats = new List<Material>();
    readonly List<Vector2> _initialOffsets = new List<Vector2>();
    readonly List<Vector2> _initialScales = new List<Vector2>();

    /// <summary>
    /// The effect runs only on the first enable. Disabling mid-scroll stops the coroutine, and a
    /// later enable does not start it again.
    /// </summary>
    bool _started;

    void OnEnable()
    {
        if (_started) return;
        _started = true;

        var rends = GetComponentsInChildren<Renderer>(true);
        foreach (var r in rends)
        {
            foreach (var mat in r.materials)
            {
                // When the configured property is missing, the field switches to _MainTex for this
                // material and all later ones, and it is never switched back.
                if (!mat.HasProperty(textureProperty))
                {
                    if (textureProperty != "_MainTex" && mat.HasProperty("_MainTex"))
                        textureProperty = "_MainTex";
                }

                Vector2 off = Vector2.zero;
                Vector2 scale = Vector2.one;

                if (mat.HasProperty(textureProperty))
                {
                    off = mat.GetTextureOffset(textureProperty);
                    scale = mat.GetTextureScale(textureProperty);
                }

                // A material is recorded even without either property, with default values, so the
                // three lists stay aligned by index.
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

    /// <summary>
    /// The offset has no limit: acc adds speed times frame time and is added to each starting
    /// offset. Example: with speed 3 over 0.6 s, it ends near 1.8 UV units past the start, a little
    /// more if the last frame overshoots.
    /// </summary>
    IEnumerator ScrollOnce()
    {
        float t = 0f;
        float acc = 0f;
        var axisIndex = (axis == ScrollAxis.U) ? 0 : 1;

        while (t < duration)
        {
            float dt = Time.deltaTime;
            t += dt;
            acc += speed * dt;

            for (int i = 0; i < _mats.Count; i++)
            {
                var m = _mats[i];
                if (m != null && m.HasProperty(textureProperty))
                {
                    var off = _initialOffsets[i];
                    if (axisIndex == 0)
                        off.x += acc;
                    else
                        off.y += acc;

                    m.SetTextureOffset(textureProperty, off);
                }
            }
            yield return null;
        }

        // Restoring is skipped when the object is about to be destroyed.
        if (resetOffsetsOnEnd && !destroyOnEnd)
        {
            for (int i = 0; i < _mats.Count; i++)
            {
                var m = _mats[i];
                if (m != null && m.HasProperty(textureProperty))
                    m.SetTextureOffset(textureProperty, _initialOffsets[i]);
            }
        }

        // Scales are put back only when they were changed at start and the object survives.
        if (resetScaleOnEnd && applyTextureScaleOnStart && !destroyOnEnd)
        {
            for (int i = 0; i < _mats.Count; i++)
            {
                var m = _mats[i];
                if (m != null && m.HasProperty(textureProperty))
                    m.SetTextureScale(textureProperty, _initialScales[i]);
            }
        }

        if (destroyOnEnd)
            Destroy(gameObject);
    }

    // The per-renderer instances made by Renderer.materials go with the object.
    void OnDestroy()
    {
        foreach (var m in _mats)
            if (m != null) Destroy(m);
    }
}
