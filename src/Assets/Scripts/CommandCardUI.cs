/*
 * Fills a card widget from a CardData: text fields, a background tint chosen by subtype, and art
 * loaded through Addressables. SetupCard can run again on the same widget. Each call releases the
 * sprite handle already held, bumps artRequest, and looks up the art address asynchronously, first
 * with the raw card name and then with a sanitized name, before PerformArtLoad loads the sprite.
 * artRequest is the shared state that lets callbacks from an earlier SetupCard be ignored, and
 * OnDestroy releases the last handle held. SetQuantity and SetupDeckEditorOverlay separately show
 * the collection count and the deck editor controls.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

public class CommandCardUI : MonoBehaviour
{
    [Header("Header Zone")]
    public TextMeshProUGUI nameText;
    public TextMeshProUGUI cmdTypeText;

    [Header("Visual Elements")]
    public Image innerBackgroundImage;

    [Header("Art Zone")]
    public Image cardArtImage;
    public TextMeshProUGUI flavorText;
    private AsyncOperationHandle<Sprite> artLoadHandle;
    private int artRequest; // Counts art requests: a lookup or load for an older one is dropped

    [Header("Text Zone")]
    public TextMeshProUGUI effectText;

    [Header("Footer Zone")]
    public TextMeshProUGUI setInfoText;

    [Header("Collection Overlay")]
    public GameObject quantityPanel;
    public TextMeshProUGUI quantityText;

    [Header("Deck Editor Overlay (In Deck)")]
    public GameObject qtyInDeckPanel;
    public TextMeshProUGUI qtyInDeckText;
    public Button addButton;
    public Button removeButton;

    /// <summary>
    /// Shows the collection overlay and writes the count with an "x" prefix, so 3 becomes "x3".
    /// </summary>
    public void SetQuantity(int amount)
    {
        if (quantityPanel != null)
        {
            quantityPanel.SetActive(true);
        }
        if (quantityText != null)
        {
            quantityText.text = $"x{amount}";
        }
    }

    /// <summary>
    /// Shows the in-deck count and toggles the add and remove buttons; the callbacks run on every
    /// later click until the next call replaces them.
    /// </summary>
    public void SetupDeckEditorOverlay(int qtyInDeck, bool canAdd, bool canRemove, System.Action onAdd, System.Action onRemove)
    {
        if (qtyInDeckPanel != null)
        {
            qtyInDeckPanel.SetActive(true);
        }
        if (qtyInDeckText != null)
        {
            qtyInDeckText.text = qtyInDeck.ToString();
        }

        if (addButton != null)
        {
            addButton.gameObject.SetActive(canAdd);
            // Clearing first keeps a reused widget from still firing the callbacks of a card it
            // showed before.
            addButton.onClick.RemoveAllListeners();
            if (onAdd != null) addButton.onClick.AddListener(() => onAdd());
        }

        if (removeButton != null)
        {
            removeButton.gameObject.SetActive(canRemove);
            removeButton.onClick.RemoveAllListeners();
            if (onRemove != null) removeButton.onClick.AddListener(() => onRemove());
        }
    }

    public void SetupCard(CardData card, System.Action onArtLoaded = null)
    {
        if (nameText != null) nameText.text = card.name;
        if (cmdTypeText != null) cmdTypeText.text = card.subtype;
        if (flavorText != null) flavorText.text = card.flavor;
        if (effectText != null) effectText.text = card.effect;
        
        if (setInfoText != null)
        {
            // For example setCode "AB", cardNumber 7, setTotal 120 and rarity "Rare" give
            // "AB-007/120 R"; the D3 format pads numbers to three digits.
            string rarityInitial = string.IsNullOrEmpty(card.rarity) ? "" : card.rarity.Substring(0, 1);
            setInfoText.text = $"{card.setCode}-{card.cardNumber:D3}/{card.setTotal:D3} {rarityInitial}";
        }

        if (innerBackgroundImage != null)
        {
            innerBackgroundImage.color = GetSubtypeColor(card.subtype);
        }

        if (cardArtImage != null)
        {
            // Drops the sprite from the previous SetupCard before starting a new request, so old
            // art is not left showing and its handle is released.
            if (artLoadHandle.IsValid())
            {
                Addressables.Release(artLoadHandle);
                cardArtImage.sprite = null;
            }
            // The captured value is compared with artRequest in PerformArtLoad and in the load
            // callback, so only the newest call may set the sprite.
            int request = ++artRequest;

            // For setCode "AB", cardNumber 7 and name "Iron Wall" this is
            // "Assets/Images/CardArt/CardArt-AB007-Iron Wall.png".
            string primaryAddress = $"Assets/Images/CardArt/CardArt-{card.setCode}{card.cardNumber:D3}-{card.name}.png";
            // Keeps only letters, digits, hyphens and dots, so "Iron Wall!" becomes "IronWall" in
            // the fallback address.
            string sanitizedName = System.Text.RegularExpressions.Regex.Replace(card.name, @"[^a-zA-Z0-9\-\.]", "");
            string fallbackAddress = $"Assets/Images/CardArt/CardArt-{card.setCode}{card.cardNumber:D3}-{sanitizedName}.png";

            // Resolving locations first means a missing address is detected by an empty result
            // list instead of a failed asset load.
            Addressables.LoadResourceLocationsAsync(primaryAddress).Completed += (handle) => {
                if (handle.Result.Count > 0)
                {
                    PerformArtLoad(primaryAddress, onArtLoaded, request);
                }
                else
                {
                    var fallbackHandle = Addressables.LoadResourceLocationsAsync(fallbackAddress);
                    fallbackHandle.Completed += (fHandle) => {
                        if (fHandle.Result.Count > 0)
                        {
                            PerformArtLoad(fallbackAddress, onArtLoaded, request);
                        }
                        else
                        {
                            Debug.Log($"Addressable art not found! Tried:\n1. {primaryAddress}\n2. {fallbackAddress}");
                            // The callback still runs when neither address exists, so a caller
                            // waiting on it is not left hanging.
                            onArtLoaded?.Invoke();
                        }
                        Addressables.Release(fHandle);
                    };
                }
                // Location handles are released as soon as their result has been read; only the
                // sprite handle is kept.
                Addressables.Release(handle);
            };
        }
        else
        {
            // If no art image is assigned, invoke callback immediately
            onArtLoaded?.Invoke();
        }
    }

    /// <summary>
    /// Matching ignores case through ToLower; a null or unknown subtype keeps the white default.
    /// </summary>
    private Color GetSubtypeColor(string subtype)
    {
        string hex = "#FFFFFF";
        switch (subtype?.ToLower())
        {
            case "agent": hex = "#FFC0CB"; break; // Pink
            case "gear": hex = "#00CED4"; break;  // Cyan
            case "domain": hex = "#A0522D"; break; // Brown
        }
        
        Color color;
        if (ColorUtility.TryParseHtmlString(hex, out color))
        {
            return color;
        }
        return Color.white;
    }

    /// <summary>
    /// Skips the load, and also the callback, when the widget is gone or a newer SetupCard has
    /// started.
    /// </summary>
    private void PerformArtLoad(string address, System.Action onArtLoaded, int request)
    {
        // The widget was destroyed or set up for another card while the lookup ran
        if (this == null || request != artRequest) return;

        // Stored so the next SetupCard or OnDestroy can release the loaded sprite.
        artLoadHandle = Addressables.LoadAssetAsync<Sprite>(address);
        artLoadHandle.Completed += (loadHandle) => {
            if (loadHandle.Status == AsyncOperationStatus.Succeeded && cardArtImage != null && request == artRequest)
            {
                cardArtImage.sprite = loadHandle.Result;
            }
            // Invoked whether or not the load succeeded or the request is still current.
            onArtLoaded?.Invoke();
        };
    }

    void OnDestroy()
    {
        if (artLoadHandle.IsValid())
        {
            Addressables.Release(artLoadHandle);
        }
    }
}
