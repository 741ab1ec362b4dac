// Stand-in for Unity's engine, not the engine itself: the event system, its raycast over graphics and
// the pointer events it sends, as uGUI's standalone input module does.
using System;
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }

    public class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnRectTransformDimensionsChange() { }
        protected virtual void OnCanvasHierarchyChanged() { }
        public virtual bool IsActive() => isActiveAndEnabled;
        internal void DimensionsChanged() => OnRectTransformDimensionsChange();
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 position { get; set; }
        public Vector2 pressPosition { get; set; }
        public InputButton button { get; set; }
        public Camera pressEventCamera => null;
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
        public Vector2 screenPosition { get; set; }
    }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }
        private readonly List<GameObject> hovered = new List<GameObject>();
        private readonly List<RaycastResult> hits = new List<RaycastResult>();
        private GameObject pressed, dragged;
        private Vector2 lastDragPosition;

        protected override void OnEnable() { current = this; }
        protected override void OnDisable() { if (current == this) current = null; }

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));
        public void SetSelectedGameObject(GameObject selected, BaseEventData data)
        {
            if (selected == currentSelectedGameObject) return;
            GameObject previous = currentSelectedGameObject;
            currentSelectedGameObject = selected;
            Execute<IDeselectHandler>(previous, h => h.OnDeselect(data));
            Execute<ISelectHandler>(selected, h => h.OnSelect(data));
        }

        /// <summary>Active graphics with raycastTarget under the point, topmost first.</summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            var drawOrder = new List<Graphic>();
            foreach (GameObject go in Engine.Objects)
                if (go.transform.parent == null) go.Collect(drawOrder, false, false);
            for (int i = drawOrder.Count - 1; i >= 0; i--)
            {
                Graphic g = drawOrder[i];
                if (!g.isActiveAndEnabled || !g.raycastTarget || !BlocksRaycasts(g.transform)) continue;
                if (!g.rectTransform.rect.Contains((Vector2)g.rectTransform.InverseTransformPoint(eventData.position))) continue;
                raycastResults.Add(new RaycastResult { gameObject = g.gameObject, screenPosition = eventData.position });
            }
        }

        private static bool BlocksRaycasts(Transform t)
        {
            for (; t != null; t = t.parent)
                foreach (CanvasGroup group in t.GetComponents<CanvasGroup>())
                    if (group.enabled && !group.blocksRaycasts) return false;
            return true;
        }

        /// <summary>One frame of pointer input: enter/exit, down, drag, up and click.</summary>
        internal void Process()
        {
            if (!isActiveAndEnabled) return;
            var data = new PointerEventData(this) { position = Input.mousePosition, button = PointerEventData.InputButton.Left };
            RaycastAll(data, hits);
            GameObject over = hits.Count > 0 ? hits[0].gameObject : null;

            var chain = new List<GameObject>();
            for (Transform t = over != null ? over.transform : null; t != null; t = t.parent) chain.Add(t.gameObject);
            foreach (GameObject old in hovered.ToArray())
                if (!chain.Contains(old)) Execute<IPointerExitHandler>(old, h => h.OnPointerExit(data));
            foreach (GameObject now in chain)
                if (!hovered.Contains(now)) Execute<IPointerEnterHandler>(now, h => h.OnPointerEnter(data));
            hovered.Clear();
            hovered.AddRange(chain);

            if (Input.GetMouseButtonDown(0))
            {
                data.pressPosition = data.position;
                if (GetEventHandler<ISelectHandler>(over) != currentSelectedGameObject) SetSelectedGameObject(null, data);
                pressed = ExecuteHierarchy<IPointerDownHandler>(over, h => h.OnPointerDown(data)) ?? GetEventHandler<IPointerClickHandler>(over);
                dragged = GetEventHandler<IDragHandler>(over);
                lastDragPosition = data.position;
            }
            if (Input.GetMouseButton(0) && dragged != null && data.position != lastDragPosition)
            {
                lastDragPosition = data.position;
                Execute<IDragHandler>(dragged, h => h.OnDrag(data));
            }
            if (Input.GetMouseButtonUp(0))
            {
                Execute<IPointerUpHandler>(pressed, h => h.OnPointerUp(data));
                if (pressed != null && GetEventHandler<IPointerClickHandler>(over) == pressed)
                    Execute<IPointerClickHandler>(pressed, h => h.OnPointerClick(data));
                pressed = dragged = null;
            }
        }

        private static bool Handles<T>(GameObject go)
        {
            foreach (T handler in go.GetComponents<T>())
                if (!(handler is Behaviour b) || b.isActiveAndEnabled) return true;
            return false;
        }

        private static bool Execute<T>(GameObject go, Action<T> send)
        {
            if (go == null || !Handles<T>(go)) return false;
            foreach (T handler in go.GetComponents<T>())
                if (!(handler is Behaviour b) || b.isActiveAndEnabled)
                {
                    try { send(handler); }
                    catch (Exception e) { Engine.LogException(e); }
                }
            return true;
        }

        private static GameObject GetEventHandler<T>(GameObject go)
        {
            for (Transform t = go != null ? go.transform : null; t != null; t = t.parent)
                if (Handles<T>(t.gameObject)) return t.gameObject;
            return null;
        }

        private static GameObject ExecuteHierarchy<T>(GameObject go, Action<T> send)
        {
            GameObject target = GetEventHandler<T>(go);
            Execute(target, send);
            return target;
        }
    }
}
