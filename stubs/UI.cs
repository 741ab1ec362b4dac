// Stand-in for Unity's engine, not the engine itself: uGUI's graphics, vertex helper and controls.
// Rendering is only the vertex rebuild: a dirty graphic's OnPopulateMesh runs at the end of the frame.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public struct UIVertex
    {
        public Vector3 position;
        public Vector3 normal;
        public Vector4 tangent;
        public Color32 color;
        public Vector4 uv0, uv1;
        public static UIVertex simpleVert => new UIVertex { color = Color.white, normal = new Vector3(0f, 0f, -1f), tangent = new Vector4(1f, 0f, 0f, -1f) };
    }
}

namespace UnityEngine.UI
{
    public class VertexHelper
    {
        private readonly List<UIVertex> vertices = new List<UIVertex>();
        private readonly List<int> indices = new List<int>();
        public int currentVertCount => vertices.Count;
        public void Clear() { vertices.Clear(); indices.Clear(); }
        public void AddVert(UIVertex vertex) => vertices.Add(vertex);
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0) =>
            vertices.Add(new UIVertex { position = position, color = color, uv0 = uv0, normal = new Vector3(0f, 0f, -1f) });
        public void AddTriangle(int a, int b, int c) { indices.Add(a); indices.Add(b); indices.Add(c); }
        internal Rect Bounds()
        {
            if (vertices.Count == 0) return new Rect(0f, 0f, 0f, 0f);
            Vector2 min = vertices[0].position, max = min;
            foreach (UIVertex v in vertices)
            {
                min = new Vector2(Mathf.Min(min.x, v.position.x), Mathf.Min(min.y, v.position.y));
                max = new Vector2(Mathf.Max(max.x, v.position.x), Mathf.Max(max.y, v.position.y));
            }
            return new Rect(min, max - min);
        }
    }

    public static class StencilMaterial
    {
        /// <summary>
        /// uGUI's StencilMaterial.Remove releases the shared stencil material. Here the body is
        /// empty, so nothing is freed.
        /// </summary>
        public static void Remove(Material customMat) { }
    }

    public class Graphic : UIBehaviour
    {
        private static Material defaultGraphicMaterial;
        [SerializeField] protected Material m_Material;
        private Color colorValue = Color.white;
        private bool verticesDirty = true, materialDirty = true;
        internal int builtVertexCount;
        internal Rect builtBounds;

        public virtual Color color { get { return colorValue; } set { if (colorValue != value) { colorValue = value; SetVerticesDirty(); } } }
        public virtual bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
        public virtual Material defaultMaterial => defaultGraphicMaterial ??= new Material((Shader)null) { name = "Default UI Material" };
        public virtual Material material
        {
            get { return m_Material != null ? m_Material : defaultMaterial; }
            set { if (m_Material != value) { m_Material = value; SetMaterialDirty(); } }
        }
        public virtual Material materialForRendering => this is MaskableGraphic maskable ? maskable.GetModifiedMaterial(material) : material;

        public virtual void SetVerticesDirty() => verticesDirty = true;
        public virtual void SetMaterialDirty() => materialDirty = true;
        public virtual void SetAllDirty() { SetVerticesDirty(); SetMaterialDirty(); }
        /// <summary>
        /// uGUI snaps this rect to whole pixels on a pixel-perfect canvas. The stub always returns
        /// the raw rect, or an empty one when there is no RectTransform.
        /// </summary>
        public Rect GetPixelAdjustedRect() => rectTransform != null ? rectTransform.rect : new Rect(0f, 0f, 0f, 0f);

        protected override void OnEnable() { SetAllDirty(); }
        protected override void OnRectTransformDimensionsChange() { SetVerticesDirty(); }

        protected virtual void UpdateMaterial() { canvasRenderer.materialCount = 1; }

        /// <summary>The plain rect as a quad in the graphic's colour.</summary>
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            // uGUI gives the corners uv0 values of (0,0), (0,1), (1,1) and (1,0). The stub writes
            // zero uvs at every corner, so only positions and colour match.
            Rect r = GetPixelAdjustedRect();
            vh.Clear();
            Color32 c = color;
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, Vector4.zero);
            vh.AddVert(new Vector3(r.xMin, r.yMax), c, Vector4.zero);
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, Vector4.zero);
            vh.AddVert(new Vector3(r.xMax, r.yMin), c, Vector4.zero);
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        internal void RebuildIfDirty()
        {
            if (materialDirty)
            {
                materialDirty = false;
                try { UpdateMaterial(); } catch (Exception e) { Engine.LogException(e); }
            }
            if (!verticesDirty) return;
            verticesDirty = false;
            var helper = new VertexHelper();
            try { OnPopulateMesh(helper); } catch (Exception e) { Engine.LogException(e); }
            builtVertexCount = helper.currentVertCount;
            builtBounds = helper.Bounds();
        }
    }

    public class MaskableGraphic : Graphic
    {
        [NonSerialized] protected Material m_MaskMaterial;
        public virtual Material GetModifiedMaterial(Material baseMaterial) => baseMaterial;
    }

    public class Image : MaskableGraphic
    {
        private Sprite spriteValue, overrideValue;
        public Sprite sprite { get { return spriteValue; } set { spriteValue = value; SetAllDirty(); } }
        public Sprite overrideSprite { get { return overrideValue != null ? overrideValue : spriteValue; } set { overrideValue = value; SetAllDirty(); } }
    }

    [Serializable]
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public float fadeDuration { get; set; }
    }

    public class Selectable : UIBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, ISelectHandler, IDeselectHandler
    {
        public bool interactable { get; set; } = true;
        public ColorBlock colors { get; set; }

        /// <summary>False when not interactable or when a CanvasGroup above forbids interaction.</summary>
        public virtual bool IsInteractable()
        {
            if (!interactable) return false;
            // uGUI ends this walk at a CanvasGroup with ignoreParentGroups set. The stub ignores
            // that flag and checks every enabled group up to the root.
            for (Transform t = transform; t != null; t = t.parent)
                foreach (CanvasGroup group in t.GetComponents<CanvasGroup>())
                    if (group.enabled && !group.interactable) return false;
            return true;
        }

        public virtual void OnPointerEnter(PointerEventData eventData) { }
        public virtual void OnPointerExit(PointerEventData eventData) { }
        public virtual void OnPointerDown(PointerEventData eventData)
        {
            // uGUI only selects on a left-button press. The stub selects on any button.
            if (IsInteractable() && EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject, eventData);
        }
        public virtual void OnPointerUp(PointerEventData eventData) { }
        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && IsActive() && IsInteractable()) onClick.Invoke();
        }
        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (IsActive() && IsInteractable()) onClick.Invoke();
        }
    }

    /// <summary>A click flips isOn; a change invokes onValueChanged with the new value.</summary>
    public class Toggle : Selectable, IPointerClickHandler
    {
        public class ToggleEvent : UnityEvent<bool> { }
        private bool on;
        public ToggleEvent onValueChanged = new ToggleEvent();
        public bool isOn { get { return on; } set { if (on == value) return; on = value; onValueChanged.Invoke(value); } }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && IsActive() && IsInteractable()) isOn = !isOn;
        }
    }

    /// <summary>A slider over Unity's default range, 0 to 1.</summary>
    public class Slider : Selectable, IDragHandler
    {
        public class SliderEvent : UnityEvent<float> { }
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        private float current;
        public Direction direction { get; set; }
        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        public virtual float value { get { return current; } set { Set(value, true); } }
        public float normalizedValue
        {
            get { return value; }
            set { this.value = value; }
        }
        public virtual void SetValueWithoutNotify(float input) => Set(input, false);

        private void Set(float input, bool notify)
        {
            float clamped = Mathf.Clamp01(input);
            if (current == clamped) return;
            current = clamped;
            UpdateVisuals();
            if (notify) onValueChanged.Invoke(clamped);
        }

        private void UpdateVisuals()
        {
            float n = normalizedValue;
            // uGUI sets these anchors along the direction's axis, from the far end when reversed.
            // The stub always uses the x axis from 0, so direction only affects dragging.
            if (fillRect != null) { fillRect.anchorMin = new Vector2(0f, fillRect.anchorMin.y); fillRect.anchorMax = new Vector2(n, fillRect.anchorMax.y); }
            if (handleRect != null) { handleRect.anchorMin = new Vector2(n, handleRect.anchorMin.y); handleRect.anchorMax = new Vector2(n, handleRect.anchorMax.y); }
        }

        /// <summary>Along the direction over the handle's (or fill's) container, or the slider's own rect.</summary>
        private void UpdateDrag(PointerEventData eventData)
        {
            RectTransform area = (handleRect != null ? handleRect.parent : fillRect != null ? fillRect.parent : transform) as RectTransform;
            if (area == null) return;
            Rect r = area.rect;
            Vector2 local = area.InverseTransformPoint(eventData.position);
            int axis = direction >= Direction.BottomToTop ? 1 : 0;
            if (r.size[axis] <= 0f) return;
            float t = Mathf.Clamp01((local[axis] - r.min[axis]) / r.size[axis]);
            normalizedValue = direction == Direction.RightToLeft || direction == Direction.TopToBottom ? 1f - t : t;
        }

        public override void OnPointerDown(PointerEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) return;
            base.OnPointerDown(eventData);
            // uGUI ignores buttons other than left. When the press lands on the handle, uGUI keeps
            // the handle's offset instead of jumping. The stub moves the value to the pointer for
            // any button.
            UpdateDrag(eventData);
        }
        public virtual void OnDrag(PointerEventData eventData)
        {
            if (IsActive() && IsInteractable()) UpdateDrag(eventData);
        }
    }
}
