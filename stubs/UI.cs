// Stand-in for Unity's UI (UnityEngine.UI), events (UnityEngine.Events) and event system
// (UnityEngine.EventSystems): the parts the plug-in builds its window from. Layout components only
// hold their settings; buttons, events, input fields and selection do the real work.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public enum UnityEventCallState { Off, EditorAndRuntime, RuntimeOnly }

    public abstract class UnityEventBase
    {
        /// <summary>Calls set up in the editor: they survive a copy of the object.</summary>
        internal List<(Object Target, string Method, UnityEventCallState State)> Calls = new List<(Object, string, UnityEventCallState)>();
        internal List<Delegate> Listeners = new List<Delegate>();

        public int GetPersistentEventCount() => Calls.Count;
        public string GetPersistentMethodName(int index) => Calls[index].Method;
        public void SetPersistentListenerState(int index, UnityEventCallState state) => Calls[index] = (Calls[index].Target, Calls[index].Method, state);
        public void RemoveAllListeners() => Listeners = new List<Delegate>();
        internal void AddPersistent(Object target, string method) => Calls.Add((target, method, UnityEventCallState.RuntimeOnly));

        /// <summary>
        /// Persistent calls run here only as parameterless methods looked up by name on the target,
        /// and destroyed targets are skipped. Unity's persistent calls can also pass a fixed
        /// argument to the method.
        /// </summary>
        protected void InvokeCalls()
        {
            foreach (var (target, method, state) in Calls.ToList())
                if (state != UnityEventCallState.Off && target)
                    target.GetType().GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
                        ?.Invoke(target, null);
        }

        internal UnityEventBase Copy(Dictionary<Object, Object> map)
        {
            var e = (UnityEventBase)MemberwiseClone();
            e.Calls = Calls.Select(c => (c.Target != null && map.TryGetValue(c.Target, out var m) ? m : c.Target, c.Method, c.State)).ToList();
            e.Listeners = new List<Delegate>();
            return e;
        }
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Listeners.Add(call);
        public void Invoke()
        {
            InvokeCalls();
            foreach (UnityAction l in Listeners.ToList()) l();
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Listeners.Add(call);
        public void Invoke(T0 arg)
        {
            InvokeCalls();
            foreach (UnityAction<T0> l in Listeners.ToList()) l(arg);
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; private set; }
        public GameObject currentSelectedGameObject { get; private set; }
        void Awake() => current = this;

        /// <summary>Moves the selection; an input field gains focus when selected and loses it,
        /// ending its edit, when the selection leaves it.</summary>
        public void SetSelectedGameObject(GameObject go)
        {
            if (go == currentSelectedGameObject) return;
            var old = currentSelectedGameObject;
            currentSelectedGameObject = go;
            if (old && old.GetComponent<UI.InputField>() is UI.InputField f) f.DeactivateInputField();
            if (go && go.GetComponent<UI.InputField>() is UI.InputField n) n.isFocused = true;
        }
    }

    public class PointerEventData
    {
        public PointerEventData(EventSystem eventSystem) { }
        public Vector2 position { get; set; }
        public Camera pressEventCamera { get; set; }
    }

    public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler { void OnEndDrag(PointerEventData eventData); }
}

namespace UnityEngine
{
    public static class RectTransformUtility
    {
        /// <summary>On an overlay canvas world space is screen space.</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // The camera is ignored and the result is always true here. Unity projects through a
            // given camera and returns false when the point cannot meet the rect's plane.
            localPoint = rect.InverseTransformPoint(screenPoint);
            return true;
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public Material material;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite;
        public Type type;
        public bool preserveAspect;
    }

    public class Selectable : MonoBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public Transition transition = Transition.ColorTint;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        /// <summary>Persistent calls that are not Off run first, then code listeners.</summary>
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class InputField : Selectable
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        /// <summary>
        /// contentType is only stored. The text setter accepts any characters here, whereas Unity's
        /// field filters the text it is given by its content type.
        /// </summary>
        public ContentType contentType;
        public UnityEvent<string> onValueChanged = new UnityEvent<string>();
        public UnityEvent<string> onEndEdit = new UnityEvent<string>();
        public bool isFocused { get; internal set; }
        string _text = "";

        /// <summary>Setting the text fires onValueChanged when it changes.</summary>
        public string text
        {
            get => _text;
            set { value = value ?? ""; if (value == _text) return; _text = value; onValueChanged.Invoke(value); }
        }

        /// <summary>Losing focus ends the edit.</summary>
        public void DeactivateInputField()
        {
            if (!isFocused) return;
            isFocused = false;
            onEndEdit.Invoke(_text);
        }

        // Return while focused ends the edit, as a single-line field does, in the event system's
        // Update.
        void Update()
        {
            if (isFocused && (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))) DeactivateInputField();
        }
    }

    public class LayoutElement : MonoBehaviour { public float preferredWidth, preferredHeight, flexibleWidth; }
    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }
    public class HorizontalOrVerticalLayoutGroup : MonoBehaviour
    {
        public float spacing;
        public RectOffset padding = new RectOffset(0, 0, 0, 0);
        public bool childForceExpandWidth = true, childForceExpandHeight = true, childControlWidth, childControlHeight;
    }
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode verticalFit;
    }
    public class ScrollRect : MonoBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public RectTransform content, viewport;
        public MovementType movementType;
        public float scrollSensitivity = 1;
        public bool inertia = true, horizontal = true;
    }
    public class RectMask2D : MonoBehaviour { }
    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution;
        public float matchWidthOrHeight;
    }
    public class GraphicRaycaster : MonoBehaviour { }
}
