// Stand-in for UnityEngine.Events, UnityEngine.UI and TextMeshPro (TMPro): the UI components keep
// their values; setting Toggle.isOn, TMP_InputField.text or TMP_Dropdown.value to a new value fires
// onValueChanged, and Button/Toggle react to pointer clicks, as in Unity. No layout or rendering.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public abstract class UnityEventBase
    {
    }

    public class UnityEvent : UnityEventBase
    {
        private readonly List<Action> listeners = new List<Action>();

        public void AddListener(Action call) => listeners.Add(call);
        public void RemoveListener(Action call) => listeners.Remove(call);
        public void RemoveAllListeners() => listeners.Clear();

        public void Invoke()
        {
            foreach (Action call in listeners.ToArray()) call();
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<Action<T0>> listeners = new List<Action<T0>>();

        public void AddListener(Action<T0> call) => listeners.Add(call);
        public void RemoveListener(Action<T0> call) => listeners.Remove(call);
        public void RemoveAllListeners() => listeners.Clear();

        public void Invoke(T0 arg)
        {
            foreach (Action<T0> call in listeners.ToArray()) call(arg);
        }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
    }

    public struct ColorBlock
    {
        public Color normalColor;
        public Color selectedColor;
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
        public ColorBlock colors;

        /// <summary>
        /// Canvas groups are not consulted here, unlike Unity, where a parent CanvasGroup with
        /// interactable off also makes the control non-interactable.
        /// </summary>
        public bool IsInteractable() => interactable && enabled;
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (!isActiveAndEnabled || !IsInteractable()) return;
            onClick.Invoke();
        }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        public class ToggleEvent : UnityEvent<bool>
        {
        }

        public ToggleEvent onValueChanged = new ToggleEvent();
        private bool state;

        public bool isOn
        {
            get => state;
            set
            {
                if (state == value) return;
                state = value;
                onValueChanged.Invoke(value);
            }
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (!isActiveAndEnabled || !IsInteractable()) return;
            isOn = !isOn;
        }
    }

    public class ScrollRect : MonoBehaviour
    {
        public RectTransform content;
        public RectTransform viewport;
        public float verticalNormalizedPosition = 1f;
    }

    public class LayoutElement : MonoBehaviour
    {
        public float preferredWidth;
        public float preferredHeight;
        public float flexibleWidth;
        public float flexibleHeight;
    }

    [Serializable]
    public class RectOffset
    {
        public int left;
        public int right;
        public int top;
        public int bottom;
    }

    public class HorizontalLayoutGroup : MonoBehaviour
    {
        public float spacing;
        public RectOffset padding = new RectOffset();
    }

    public class VerticalLayoutGroup : MonoBehaviour
    {
        public float spacing;
        public RectOffset padding = new RectOffset();
    }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// Empty in this stub, so no sizes or positions are recalculated, unlike Unity, which
        /// rebuilds the layout under the given root at once.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
        }
    }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.Events;
    using UnityEngine.UI;

    public class TMP_Text : Graphic
    {
        public string text = "";

        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_InputField : Selectable
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }

        public class OnChangeEvent : UnityEvent<string>
        {
        }

        // The field that has keyboard focus
        [NonSerialized] public static TMP_InputField focused;

        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public ContentType contentType = ContentType.Standard;
        private string value = "";

        public string text
        {
            get => value;
            set
            {
                string v = value ?? "";
                if (this.value == v) return;
                this.value = v;
                onValueChanged.Invoke(v);
            }
        }

        public bool isFocused => focused == this;

        public void ActivateInputField() => focused = this;

        public void ForceLabelUpdate()
        {
        }
    }

    public class TMP_Dropdown : Selectable
    {
        [Serializable]
        public class OptionData
        {
            public string text;

            public OptionData(string text)
            {
                this.text = text;
            }
        }

        public class DropdownEvent : UnityEvent<int>
        {
        }

        public DropdownEvent onValueChanged = new DropdownEvent();
        public List<OptionData> options = new List<OptionData>();
        private int selected;

        public int value
        {
            get => selected;
            // The new value is stored and announced without being clamped to the options list,
            // unlike TMP_Dropdown, which clamps it to the option range and refreshes the shown
            // caption.
            set
            {
                if (selected == value) return;
                selected = value;
                onValueChanged.Invoke(value);
            }
        }
    }
}
