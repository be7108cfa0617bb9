/*
 * Fills a card widget from a CardData whose look depends on its element instead of on loaded art.
 * SetupCard writes the name and set line, tints the background and shows an element icon taken
 * from the sprites assigned in the inspector, all synchronously, then runs the optional callback
 * at once. GetElementColor and GetElementIcon map the same element names, ignoring case, and each
 * falls back to the neutral value for anything unrecognized. SetQuantity and
 * SetupDeckEditorOverlay show the collection count and the deck editor buttons independently of
 * SetupCard.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class FluxCardUI : MonoBehaviour
{
    [Header("Text Elements")]
    public TextMeshProUGUI nameText;
    public TextMeshProUGUI setInfoText;

    [Header("Visual Elements")]
    public Image innerBackgroundImage;
    public Image cardArtImage;

    [Header("Element Icons")]
    public Sprite pyroIcon;
    public Sprite terraIcon;
    public Sprite voltIcon;
    public Sprite bioIcon;
    public Sprite hydroIcon;
    public Sprite aetherIcon;
    public Sprite nullIcon;

    [Header("Collection Overlay")]
    public GameObject quantityPanel;
    public TextMeshProUGUI quantityText;

    [Header("Deck Editor Overlay (In Deck)")]
    public GameObject qtyInDeckPanel;
    public TextMeshProUGUI qtyInDeckText;
    public Button addButton;
    public Button removeButton;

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
            // Clearing first keeps a reused widget from invoking callbacks registered for an
            // earlier card.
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
        if (setInfoText != null)
        {
            string rarityInitial = string.IsNullOrEmpty(card.rarity) ? "" : card.rarity.Substring(0, 1);
            // For setCode "AB", cardNumber 7, setTotal 120 and rarity "Rare" this gives
            // "AB-007/120 R".
            setInfoText.text = $"{card.setCode}-{card.cardNumber:D3}/{card.setTotal:D3} {rarityInitial}";
        }

        if (innerBackgroundImage != null)
        {
            innerBackgroundImage.color = GetElementColor(card.element);
        }

        if (cardArtImage != null)
        {
            cardArtImage.sprite = GetElementIcon(card.element);
            // Hiding the Image when no icon is assigned stops Unity from drawing a plain filled
            // rectangle in its place.
            cardArtImage.enabled = (cardArtImage.sprite != null);
        }

        // The callback runs immediately because no asynchronous load happens here, so callers can
        // use the same contract for either widget.
        if (onArtLoaded != null)
        {
            onArtLoaded();
        }
    }

    /// <summary>
    /// A null or unrecognized element keeps the gray default; Color.gray is returned only if a hex
    /// string fails to parse.
    /// </summary>
    private Color GetElementColor(string element)
    {
        string hex = "#6B7280"; // Colorless
        switch (element?.ToLower())
        {
            case "pyro": hex = "#EF4444"; break;   // Red-500
            case "terra": hex = "#F97316"; break;  // Orange-500
            case "volt": hex = "#EAB308"; break;   // Yellow-500
            case "bio": hex = "#22C55E"; break;    // Green-500
            case "hydro": hex = "#3B82F6"; break;  // Blue-500
            case "aether": hex = "#A855F7"; break; // Purple-500
            case "null": hex = "#6B7280"; break;   // Gray-500
        }

        Color color;
        if (ColorUtility.TryParseHtmlString(hex, out color))
        {
            return color;
        }
        return Color.gray;
    }

    /// <summary>
    /// A null or unrecognized element falls through to nullIcon, the same sprite used for "null";
    /// the result is itself null when that field is unassigned.
    /// </summary>
    private Sprite GetElementIcon(string element)
    {
        switch (element?.ToLower())
        {
            case "pyro": return pyroIcon;
            case "terra": return terraIcon;
            case "volt": return voltIcon;
            case "bio": return bioIcon;
            case "hydro": return hydroIcon;
            case "aether": return aetherIcon;
            case "null": return nullIcon;
            default: return nullIcon;
        }
    }
}
