/*
 * Fills a compact list row for a card: its name, the quantity as x followed by the count, a type
 * label, a background color and an optional click action. The label and color follow the card
 * type. Pico rows show the stage and are colored by element. Command rows show the subtype and are
 * colored by subtype. Every other type is labeled Flux and colored by element.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class SlimCardRowUI : MonoBehaviour
{
    [Header("UI References")]
    public Image cardButtonImage;
    public Image cardArtMini;
    public TextMeshProUGUI cardNameText;
    public TextMeshProUGUI cardTypeText;
    public TextMeshProUGUI quantityText;
    public Button cardButton;

    public void SetupRow(CardData card, int quantity, System.Action onClickAction = null)
    {
        cardNameText.text = card.name;
        quantityText.text = $"x{quantity}";

        // Type matching is exact and case-sensitive, unlike the lowercase lookups in the color
        // helpers, so any other spelling falls through to Flux.
        if (card.type == "Pico")
        {
            cardTypeText.text = $"{card.stage} Pico";
        }
        else if (card.type == "Command")
        {
            cardTypeText.text = $"{card.subtype} Command";
        }
        else
        {
            cardTypeText.text = "Flux";
        }

        // Set button color based on type/element
        if (card.type == "Command")
        {
            cardButtonImage.color = GetSubtypeColor(card.subtype);
        }
        else
        {
            cardButtonImage.color = GetElementColor(card.element);
        }

        // Clearing first keeps a reused row from firing the click actions of cards it showed
        // before.
        cardButton.onClick.RemoveAllListeners();
        if (onClickAction != null) cardButton.onClick.AddListener(() => { onClickAction(); });
    }

    Color GetElementColor(string element)
    {
        // Unknown or null elements, including Null itself, keep this default.
        string hex = "#6B7280";
        switch(element?.ToLower())
        {
            case "pyro":   hex = "#EF4444"; break;
            case "terra":  hex = "#F97316"; break;
            case "volt":   hex = "#EAB308"; break;
            case "bio":    hex = "#22C55E"; break;
            case "hydro":  hex = "#3B82F6"; break;
            case "aether": hex = "#A855F7"; break;
        }
        if (ColorUtility.TryParseHtmlString(hex, out Color newCol)) return newCol;
        return Color.gray;
    }

    Color GetSubtypeColor(string subtype)
    {
        // Any subtype other than agent, gear and domain keeps this default; matching is
        // case-insensitive.
        string hex = "#FFFFFF";
        switch (subtype?.ToLower())
        {
            case "agent":  hex = "#FFC0CB"; break; // Pink
            case "gear":   hex = "#00CED4"; break; // Teal
            case "domain": hex = "#A0522D"; break; // Brown
        }
        if (ColorUtility.TryParseHtmlString(hex, out Color newCol)) return newCol;
        return Color.white;
    }
}
