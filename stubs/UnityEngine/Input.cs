// Stand-in for the Input System package (Keyboard, Mouse and their controls) and for UnityEngine.EventSystems
// (pointer event data, handler interfaces, ExecuteEvents). The host presses keys and buttons for one frame
// and sends pointer events to a GameObject in the order Unity's event system uses, pointer enter and exit included.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        internal int pressFrame = -10;

        /// <summary>
        /// True only in the frame of Press, like wasPressedThisFrame, and the next frame counts as
        /// the release; the Input System keeps isPressed true for as long as the button is held.
        /// </summary>
        public bool isPressed => Time.frameCount == pressFrame;
        public bool wasPressedThisFrame => Time.frameCount == pressFrame;
        public bool wasReleasedThisFrame => Time.frameCount == pressFrame + 1;

        // Host: press this control during the current frame
        public void Press() => pressFrame = Time.frameCount;
    }

    public class KeyControl : ButtonControl
    {
    }

    public class Vector2Control
    {
        /// <summary>
        /// Stays at the screen centre because the stub never moves it; the real mouse position
        /// follows the device.
        /// </summary>
        internal Vector2 value = new Vector2(Screen.width / 2f, Screen.height / 2f);

        public Vector2 ReadValue() => value;
    }
}

namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Controls;

    public class Keyboard
    {
        /// <summary>
        /// Never null here; in the Input System, Keyboard.current is null when no keyboard is
        /// present.
        /// </summary>
        public static Keyboard current = new Keyboard();

        public readonly KeyControl escapeKey = new KeyControl();
        public readonly KeyControl enterKey = new KeyControl();
        public readonly KeyControl numpadEnterKey = new KeyControl();
        public readonly KeyControl tabKey = new KeyControl();
        public readonly KeyControl hKey = new KeyControl();

        // Host: a key by name (escape, enter, tab, h)
        public KeyControl this[string keyName]
        {
            get
            {
                switch (keyName.ToLowerInvariant())
                {
                    case "escape": return escapeKey;
                    case "enter": return enterKey;
                    case "numpadenter": return numpadEnterKey;
                    case "tab": return tabKey;
                    case "h": return hKey;
                    default: return null;
                }
            }
        }
    }

    public class Mouse
    {
        public static Mouse current = new Mouse();

        public readonly ButtonControl leftButton = new ButtonControl();
        public readonly ButtonControl rightButton = new ButtonControl();
        public readonly Vector2Control position = new Vector2Control();
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IDropHandler : IEventSystemHandler { void OnDrop(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }

    public class BaseEventData
    {
    }

    public struct RaycastResult
    {
        public GameObject gameObject;
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }

        public InputButton button;
        public Vector2 position;
        public GameObject pointerDrag;
        public GameObject pointerPress;
        public RaycastResult pointerCurrentRaycast;
    }

    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        public static readonly EventFunction<IPointerDownHandler> pointerDownHandler = (h, d) => h.OnPointerDown((PointerEventData)d);
        public static readonly EventFunction<IPointerUpHandler> pointerUpHandler = (h, d) => h.OnPointerUp((PointerEventData)d);
        public static readonly EventFunction<IPointerClickHandler> pointerClickHandler = (h, d) => h.OnPointerClick((PointerEventData)d);
        public static readonly EventFunction<IPointerEnterHandler> pointerEnterHandler = (h, d) => h.OnPointerEnter((PointerEventData)d);
        public static readonly EventFunction<IPointerExitHandler> pointerExitHandler = (h, d) => h.OnPointerExit((PointerEventData)d);
        public static readonly EventFunction<IBeginDragHandler> beginDragHandler = (h, d) => h.OnBeginDrag((PointerEventData)d);
        public static readonly EventFunction<IDragHandler> dragHandler = (h, d) => h.OnDrag((PointerEventData)d);
        public static readonly EventFunction<IEndDragHandler> endDragHandler = (h, d) => h.OnEndDrag((PointerEventData)d);
        public static readonly EventFunction<IDropHandler> dropHandler = (h, d) => h.OnDrop((PointerEventData)d);
        public static readonly EventFunction<IScrollHandler> scrollHandler = (h, d) => h.OnScroll((PointerEventData)d);

        // Runs the event on every enabled handler of `target`; true when there was one
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            if (target == null) return false;
            bool handled = false;
            foreach (Component c in target.GetComponents<Component>())
            {
                if (c is T handler && (!(c is Behaviour b) || b.isActiveAndEnabled))
                {
                    // A handler that throws stops the loop and the exception reaches the caller;
                    // Unity's ExecuteEvents catches and logs each exception and goes on to the
                    // next handler.
                    functor(handler, eventData);
                    handled = true;
                }
            }
            return handled;
        }

        // Sends the event to the first object from `root` upwards that handles it, and returns that object
        public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            for (Transform t = root != null ? root.transform : null; t != null; t = t.parent)
            {
                if (Execute(t.gameObject, eventData, functor)) return t.gameObject;
            }
            return null;
        }
    }

    // The event system: what the host calls to send pointer input to an object, in Unity's order
    public static class EventSystem
    {
        private static GameObject hovered;

        // The pointer leaves the object it was over and enters `target` (none: only leaves)
        public static void Hover(GameObject target) => MoveTo(target, new PointerEventData { pointerCurrentRaycast = new RaycastResult { gameObject = target } });

        // Exit up the old object's hierarchy, then enter up the new one's, below the parent both share
        private static void MoveTo(GameObject target, PointerEventData data)
        {
            Transform shared = target != null ? target.transform : null;
            while (shared != null && !(hovered != null && hovered.transform.IsChildOf(shared))) shared = shared.parent;
            for (Transform t = hovered != null ? hovered.transform : null; t != null && t != shared; t = t.parent) ExecuteEvents.Execute(t.gameObject, data, ExecuteEvents.pointerExitHandler);
            hovered = target;
            for (Transform t = target != null ? target.transform : null; t != null && t != shared; t = t.parent) ExecuteEvents.Execute(t.gameObject, data, ExecuteEvents.pointerEnterHandler);
        }

        public static void Click(GameObject target, PointerEventData.InputButton button)
        {
            (button == PointerEventData.InputButton.Left ? InputSystem.Mouse.current.leftButton : InputSystem.Mouse.current.rightButton).Press();
            PointerEventData data = new PointerEventData { button = button, pointerCurrentRaycast = new RaycastResult { gameObject = target } };
            GameObject pressed = ExecuteEvents.ExecuteHierarchy(target, data, ExecuteEvents.pointerDownHandler);
            data.pointerPress = pressed;
            ExecuteEvents.ExecuteHierarchy(pressed ?? target, data, ExecuteEvents.pointerUpHandler);
            // Click is sent even when no pointer-down handler was found; Unity sends it only when
            // the click handler under the pointer is the object that took the press.
            ExecuteEvents.ExecuteHierarchy(target, data, ExecuteEvents.pointerClickHandler);
        }

        public static void Drag(GameObject dragged, GameObject dropTarget)
        {
            InputSystem.Mouse.current.leftButton.Press();
            PointerEventData data = new PointerEventData { button = PointerEventData.InputButton.Left, pointerCurrentRaycast = new RaycastResult { gameObject = dragged } };
            ExecuteEvents.ExecuteHierarchy(dragged, data, ExecuteEvents.pointerDownHandler);
            GameObject dragHandler = ExecuteEvents.ExecuteHierarchy(dragged, data, ExecuteEvents.beginDragHandler);
            data.pointerDrag = dragHandler;
            data.position = InputSystem.Mouse.current.position.ReadValue();
            ExecuteEvents.ExecuteHierarchy(dragged, data, ExecuteEvents.dragHandler);
            data.pointerCurrentRaycast = new RaycastResult { gameObject = dropTarget };
            MoveTo(dropTarget, data);
            ExecuteEvents.ExecuteHierarchy(dragged, data, ExecuteEvents.pointerUpHandler);
            // Drop follows a single drag event and is sent even without a begin-drag handler;
            // Unity sends drop and end-drag only while a drag is under way.
            ExecuteEvents.ExecuteHierarchy(dropTarget, data, ExecuteEvents.dropHandler);
            ExecuteEvents.ExecuteHierarchy(dragged, data, ExecuteEvents.endDragHandler);
            data.pointerCurrentRaycast = new RaycastResult();
            MoveTo(null, data);
        }
    }
}
