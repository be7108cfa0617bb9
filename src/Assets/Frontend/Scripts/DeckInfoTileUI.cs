/*
 * Draws one deck entry in a deck list: its name, card counts per category, a click action, and two
 * independent highlights. Awake parses the four colors once, while SetupTile stores the deck id
 * and equipped flag that UpdateVisualState reads. The background shows whether the deck is
 * equipped and the button tint shows whether it is selected; SetupTile always resets selection to
 * off, so the caller must call UpdateVisualState(true) afterwards to mark a selected tile.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class DeckInfoTileUI : MonoBehaviour
{
    [Header("UI References")]
    public Image backgroundImage;
    public Button tileButton;
    public TextMeshProUGUI deckNameText;
    
    public TextMeshProUGUI picosInDeckText;
    public TextMeshProUGUI agentsInDeckText;
    public TextMeshProUGUI gearInDeckText;
    public TextMeshProUGUI domainsInDeckText;
    public TextMeshProUGUI fluxInDeckText;

    public int deckId;

    private bool isEquipped;
    private Color bgEquippedColor;
    private Color bgNormalColor;
    private Color btnSelectedColor;
    private Color btnNormalColor;

    void Awake()
    {
        // Falls back to the Image on the tile itself when none is assigned.
        if (backgroundImage == null) backgroundImage = GetComponent<Image>();

        ColorUtility.TryParseHtmlString("#00FF0028", out bgEquippedColor);
        ColorUtility.TryParseHtmlString("#1D1D1D", out bgNormalColor);
        ColorUtility.TryParseHtmlString("#1D1D53", out btnSelectedColor);
        ColorUtility.TryParseHtmlString("#1D1D1D", out btnNormalColor); 
    }

    /// <summary>
    /// The text fields are used without null checks, so all six must be assigned. Listeners are
    /// cleared so a reused tile keeps only the newest click action.
    /// </summary>
    public void SetupTile(int id, string name, bool isActive, int picoCount, int agentCount, int gearCount, int domainCount, int fluxCount, System.Action onClickAction)
    {
        deckId = id;
        isEquipped = isActive;
        
        // Update Texts
        deckNameText.text = name;
        picosInDeckText.text = $"Pico: {picoCount}";
        agentsInDeckText.text = $"Agent: {agentCount}";
        gearInDeckText.text = $"Gear: {gearCount}";
        domainsInDeckText.text = $"Domain: {domainCount}";
        fluxInDeckText.text = $"Flux: {fluxCount}";

        if (tileButton != null)
        {
            tileButton.onClick.RemoveAllListeners();
            if (onClickAction != null) tileButton.onClick.AddListener(() => { onClickAction(); });
        }

        UpdateVisualState(false); 
    }

    public void UpdateVisualState(bool isSelected)
    {
        if (backgroundImage != null) backgroundImage.color = isEquipped ? bgEquippedColor : bgNormalColor;
        if (tileButton != null)
        {
            ColorBlock cb = tileButton.colors;
            cb.normalColor = isSelected ? btnSelectedColor : btnNormalColor;
            // Copying normal into selected stops the Button's own selected tint from overriding
            // the selection look after a click moves focus to it.
            cb.selectedColor = cb.normalColor; 
            tileButton.colors = cb;
        }
    }
}
