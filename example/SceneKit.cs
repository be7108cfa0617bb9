// Small helpers that keep the scene builders short: objects, texts, buttons, and Fill, which creates a child
// object for each UI field a script leaves unassigned. Also the card views and prefabs several scenes share.
using System;
using System.IO;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class Kit
{
    // Every scene: a camera, a root canvas, and the boot objects that the scripts keep across scenes
    public static Transform Canvas()
    {
        Camera camera = new GameObject("Main Camera").AddComponent<Camera>();
        GameObject canvas = new GameObject("Canvas");
        canvas.AddComponent<Canvas>().worldCamera = camera;
        new GameObject("CardDatabase").AddComponent<CardDatabase>();
        new GameObject("AuthManager").AddComponent<AuthManager>();
        return canvas.transform;
    }

    public static GameObject Node(string name, Transform parent, bool active = true)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.SetActive(active);
        return go;
    }

    public static T Add<T>(string name, Transform parent) where T : Component => Node(name, parent).AddComponent<T>();

    public static TextMeshProUGUI Text(string name, Transform parent, string text = "")
    {
        TextMeshProUGUI t = Add<TextMeshProUGUI>(name, parent);
        t.text = text;
        return t;
    }

    public static Button Button(string name, Transform parent, string label, Action onClick = null)
    {
        Button b = Add<Button>(name, parent);
        Text("Label", b.transform, label);
        if (onClick != null) b.onClick.AddListener(() => onClick());
        return b;
    }

    public static TMP_InputField Input(string name, Transform parent, bool password = false)
    {
        TMP_InputField f = Add<TMP_InputField>(name, parent);
        if (password) f.contentType = TMP_InputField.ContentType.Password;
        return f;
    }

    public static Toggle Toggle(string name, Transform parent, Action<bool> onChanged = null)
    {
        Toggle t = Add<Toggle>(name, parent);
        if (onChanged != null) t.onValueChanged.AddListener(v => onChanged(v));
        return t;
    }

    // Creates a child named after each null UI field of `component` (prefab fields excepted)
    public static T Fill<T>(T component, Transform parent = null) where T : Component
    {
        parent = parent ?? component.transform;
        foreach (FieldInfo f in component.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
        {
            if (f.Name.EndsWith("Prefab") || f.GetValue(component) as UnityEngine.Object != null) continue;
            Type type = f.FieldType;
            object value = null;
            if (type == typeof(GameObject)) value = Node(f.Name, parent);
            else if (type == typeof(Transform) || type == typeof(RectTransform)) value = Node(f.Name, parent).transform;
            else if (type == typeof(TMP_Text) || type == typeof(TextMeshProUGUI)) value = Text(f.Name, parent);
            else if (type == typeof(Button) || type == typeof(Toggle) || type == typeof(Image) || type == typeof(TMP_InputField) || type == typeof(TMP_Dropdown) || type == typeof(ScrollRect)) value = Node(f.Name, parent).AddComponent(type);
            if (value != null) f.SetValue(component, value);
        }
        return component;
    }

    // The three card views a slot, rig or board card carries; each script turns on the one it needs
    public static void CardViews(Transform parent, out CardUI pico, out CommandCardUI command, out FluxCardUI flux)
    {
        pico = Fill(Add<CardUI>("PicoCard", parent));
        command = Fill(Add<CommandCardUI>("CommandCard", parent));
        flux = Fill(Add<FluxCardUI>("FluxCard", parent));
        foreach (GameObject overlay in new[] { pico.quantityPanel, pico.qtyInDeckPanel, command.quantityPanel, command.qtyInDeckPanel, flux.quantityPanel, flux.qtyInDeckPanel })
        {
            overlay.SetActive(false);
        }
        pico.gameObject.SetActive(false);
        command.gameObject.SetActive(false);
        flux.gameObject.SetActive(false);
    }

    // The inactive holder that keeps prefabs out of the running scene
    public static Transform Prefabs(Transform canvas) => Node("Prefabs", canvas, false).transform;

    // Gallery slot: a button-like wrapper with a hover pop and the three card views
    public static GameObject GridSlotPrefab(Transform prefabs)
    {
        GameObject slot = Node("GridSlot", prefabs);
        slot.AddComponent<CardHover>();
        CardViews(slot.transform, out _, out _, out _);
        return slot;
    }

    public static GameObject CardRigPrefab(Transform prefabs)
    {
        GameObject rig = Node("CardRig", prefabs);
        rig.AddComponent<CardTilt>();
        CardViews(rig.transform, out _, out _, out _);
        return rig;
    }

    public static TextAsset StarterDecks() => new TextAsset(File.ReadAllText(Path.Combine(UnityEngine.AddressableAssets.Addressables.rootPath, "starter-decks.json")));
}
