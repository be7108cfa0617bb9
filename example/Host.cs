// The host: registers the stand-ins and scene builders, boots a scene, runs frames and turns the
// example's commands into input for the engine stand-in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GameServerStub;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Options a run starts from when no argument overrides them: the "Auth" scene, random seed 1 and
/// Normal AI difficulty.
/// </summary>
public class HostOptions
{
    public string scene = "Auth";
    public int seed = 1;
    /// <summary>
    /// Null keeps the minimum version read from the server's seed file; Boot copies this value over
    /// it only when an argument set it.
    /// </summary>
    public string minVersion;
    public OpponentAI.AIDifficulty difficulty = OpponentAI.AIDifficulty.Normal;
}

public static class Host
{
    public static HostOptions options = new HostOptions();
    /// <summary>
    /// Wait's frame loop and Program's read loop both stop once this turns true.
    /// </summary>
    public static bool Quit => Engine.quitRequested;

    // Arguments: [SCENE] [--seed N] [--ai Easy|Normal|Hard|VeryHard] [--min-version X.Y.Z]
    public static HostOptions ParseArgs(string[] args)
    {
        HostOptions o = new HostOptions();
        for (int i = 0; i < args.Length; i++)
        {
            // Each flag takes the next argument and skips it with ++i. int.Parse and Enum.Parse
            // throw on a value they cannot read, and the AI name is matched ignoring case. Any
            // argument that is not a recognised flag with a value becomes the scene, so the last
            // such argument wins.
            if (args[i] == "--seed" && i + 1 < args.Length) o.seed = int.Parse(args[++i], CultureInfo.InvariantCulture);
            else if (args[i] == "--ai" && i + 1 < args.Length) o.difficulty = Enum.Parse<OpponentAI.AIDifficulty>(args[++i], true);
            else if (args[i] == "--min-version" && i + 1 < args.Length) o.minVersion = args[++i];
            else o.scene = args[i];
        }
        return o;
    }

    public static void Boot(HostOptions hostOptions)
    {
        // Stored first because scene builders read it, for example MatchScene.Build reads
        // options.difficulty.
        options = hostOptions;
        Engine.Reset();
        UnityEngine.Random.InitState(options.seed);
        Firebase.Auth.FirebaseAuth.Reset();
        // A fresh server is built from the seed before any scene loads, and the optional
        // minVersion override is applied to it.
        GameServer.Current = GameServer.FromSeed();
        if (options.minVersion != null) GameServer.Current.MinVersion = options.minVersion;
        // Every builder is registered before the first load, so LoadSceneNow can find
        // options.scene among these five names.
        SceneManager.sceneBuilders["Auth"] = AuthScenes.BuildAuth;
        SceneManager.sceneBuilders["Title"] = AuthScenes.BuildTitle;
        SceneManager.sceneBuilders["CardIndex"] = CardIndexScene.Build;
        SceneManager.sceneBuilders["DeckManager"] = DeckManagerScene.Build;
        SceneManager.sceneBuilders["Match"] = MatchScene.Build;
        Engine.Run(() => Engine.LoadSceneNow(options.scene));
        Engine.Frame();
    }

    public static void Wait(float seconds)
    {
        // Converts seconds into whole frames, rounding up but never below one. Subtracting 1e-4
        // stops float error from adding a frame: a duration of three frame lengths that divides to
        // 3.00001 gives 3, not 4. Zero or negative seconds still run one frame.
        int frames = Math.Max(1, (int)Math.Ceiling(seconds / Engine.frameLength - 1e-4));
        for (int i = 0; i < frames && !Quit; i++) Engine.Frame();
    }

    public static IEnumerable<string> Execute(string line)
    {
        // The line is split into at most three parts so that the last one keeps its spaces. For
        // example, "type Canvas/Name hello world" gives arg1 "Canvas/Name" and rest "hello world".
        // A blank line yields no output.
        string[] parts = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return Array.Empty<string>();
        string arg1 = parts.Length > 1 ? parts[1] : null;
        string rest = parts.Length > 2 ? parts[2] : "";
        switch (parts[0])
        {
            case "wait":
                // Invariant culture makes "0.5" parse the same in every locale. A missing argument
                // is null, which TryParse rejects.
                if (!float.TryParse(arg1, NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds)) return new[] { $"Bad duration '{arg1}'" };
                Wait(seconds);
                return Array.Empty<string>();
            case "click":
            case "rclick":
                PointerEventData.InputButton button = parts[0] == "click" ? PointerEventData.InputButton.Left : PointerEventData.InputButton.Right;
                return Input(arg1, go => EventSystem.Click(go, button));
            case "drag":
                // The drop target is resolved from rest before the dragged object is resolved from
                // arg1, so a bad target is reported first.
                GameObject target = Find(rest);
                if (target == null) return new[] { $"No object at '{rest}'" };
                return Input(arg1, go => EventSystem.Drag(go, target));
            case "hover":
                if (arg1 != null) return Input(arg1, EventSystem.Hover);
                // With no path, hover is cleared by sending a null object inside a frame.
                Engine.Frame(() => EventSystem.Hover(null));
                return Array.Empty<string>();
            case "key":
                // The key is looked up by name on Keyboard.current; a name it does not know gives
                // null.
                if (arg1 == null || Keyboard.current[arg1] == null) return new[] { $"Unknown key '{arg1}'" };
                Engine.Frame(() => Keyboard.current[arg1].Press());
                return Array.Empty<string>();
            case "type":
                return Input(arg1, go =>
                {
                    TMP_InputField field = go.GetComponent<TMP_InputField>();
                    field.ActivateInputField();
                    field.text = rest;
                });
            case "toggle":
                // Only the exact word "on", after trimming, turns the toggle on; any other text,
                // including an empty one, turns it off.
                return Input(arg1, go => go.GetComponent<Toggle>().isOn = rest.Trim() == "on");
            case "choose":
                // rest is the option index; text that is not a number makes int.Parse throw.
                return Input(arg1, go => go.GetComponent<TMP_Dropdown>().value = int.Parse(rest.Trim(), CultureInfo.InvariantCulture));
            case "show":
                return Show(arg1);
            default:
                return new[] { $"Unknown command '{parts[0]}'" };
        }
    }

    /// <summary>
    /// The object is found before the frame starts, so a bad path costs no frame. The action then
    /// runs inside Engine.Frame, which makes the input part of a frame.
    /// </summary>
    private static IEnumerable<string> Input(string path, Action<GameObject> action)
    {
        GameObject go = Find(path);
        if (go == null) return new[] { $"No object at '{path}'" };
        Engine.Frame(() => action(go));
        return Array.Empty<string>();
    }

    // PATH: object names from the scene root joined by '/'; '#N' names the N-th child
    public static GameObject Find(string path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        string[] names = path.Split('/');
        List<Transform> roots = Engine.AllObjects().Where(o => o.transform.parent == null).Select(o => o.transform).ToList();
        Transform current = Pick(roots, names[0]);
        for (int i = 1; i < names.Length && current != null; i++)
        {
            List<Transform> children = new List<Transform>();
            foreach (Transform child in current) children.Add(child);
            current = Pick(children, names[i]);
        }
        return current != null ? current.gameObject : null;
    }

    private static Transform Pick(List<Transform> candidates, string name)
    {
        // "#N" selects by child order, and an index past the end gives null. Text after "#" that
        // is not a number is matched as a plain name instead.
        if (name.StartsWith("#") && int.TryParse(name.Substring(1), out int index)) return index < candidates.Count ? candidates[index] : null;
        // Among objects with the same name, an active one is preferred; an inactive one is
        // returned only when no active match exists.
        return candidates.FirstOrDefault(t => t.name == name && t.gameObject.activeInHierarchy) ?? candidates.FirstOrDefault(t => t.name == name);
    }

    // The stand-in for the screen: every active text under PATH (or the whole scene)
    public static List<string> Show(string path = null)
    {
        List<string> lines = new List<string>();
        if (path == null)
        {
            // With no path, every root is printed under its own name as the path prefix.
            foreach (GameObject root in Engine.AllObjects().Where(o => o.transform.parent == null)) Collect(root.transform, root.name, lines);
        }
        else
        {
            GameObject go = Find(path);
            if (go == null) return new List<string> { $"No object at '{path}'" };
            Collect(go.transform, path, lines);
        }
        return lines;
    }

    private static void Collect(Transform t, string path, List<string> lines)
    {
        // An inactive object hides its whole subtree, so none of its children are printed either.
        if (!t.gameObject.activeInHierarchy) return;
        TMP_Text text = t.GetComponent<TMP_Text>();
        // Disabled text components and empty strings are left out.
        if (text != null && text.enabled && !string.IsNullOrEmpty(text.text)) lines.Add($"{path}: {text.text}");
        TMP_InputField field = t.GetComponent<TMP_InputField>();
        if (field != null)
        {
            // A password field shows one asterisk per character. Every field is printed even when
            // empty, as "[]".
            string shown = field.contentType == TMP_InputField.ContentType.Password ? new string('*', field.text.Length) : field.text;
            lines.Add($"{path}: [{shown}]");
        }
        // Child paths are built from names, so two siblings with the same name print the same
        // path; Find resolves such a path by Pick's rules.
        foreach (Transform child in t) Collect(child, path + "/" + child.name, lines);
    }
}
