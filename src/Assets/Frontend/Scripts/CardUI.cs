/*
 * Fills a card prefab's text, images and blocks from a CardData, and drives overlays for
 * collection counts, deck editing and in-play action buttons. SetupCard writes every section in
 * one pass and hides blocks whose data is empty, while the art arrives later through Addressables:
 * a location lookup on a primary address, then on a stripped-name fallback, then the sprite load.
 * The artRequest counter and artLoadHandle field are shared by SetupCard, PerformArtLoad and
 * OnDestroy, so reusing the view for another card drops stale loads and releases the previous
 * sprite. Element colors and icons for the header, strike costs, recall cost, vulnerability and
 * resistance all come from the two lookup helpers at the end.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using System.Collections.Generic;
using System;

// Need these for Addressable Asset System!
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

/// <summary>
/// The reference fields are checked for null before use, so a prefab may leave any of them
/// unassigned and the matching part is simply skipped.
/// </summary>
public class CardUI : MonoBehaviour
{
    [Header("Header Text Elements")]
    public TextMeshProUGUI nameText;
    public TextMeshProUGUI integrityText;
    public TextMeshProUGUI stageText;
    public TextMeshProUGUI flavorText;
    public TextMeshProUGUI upgradesFromNameText;
    
    [Header("Header Visual Elements")]
    public Image innerBackgroundImage;
    public Image elementColorImage;
    public Image elementIconImage;
    public GameObject upgradesFromBox;

    [Header("Card Art")]
    public Image cardArtImage;
    /// <summary>
    /// Handle of the sprite load this view currently owns; it stays valid until the next SetupCard
    /// or OnDestroy releases it, and the sprite loaded through it is what cardArtImage shows.
    /// </summary>
    private AsyncOperationHandle<Sprite> artLoadHandle;
    private int artRequest; // Counts art requests: a lookup or load for an older one is dropped

    [Header("Ability Block")]
    public GameObject abilityBlock;
    public TextMeshProUGUI abilityNameText;
    public TextMeshProUGUI abilityEffectText;

    [Header("Strike 1 Block")]
    public GameObject strike1Block;
    public TextMeshProUGUI strike1NameText;
    public TextMeshProUGUI strike1DamageText;
    public TextMeshProUGUI strike1EffectText;
    /// <summary>
    /// One GameObject per cost slot; SetupCostCircles shows as many as the strike has cost points,
    /// in order, and hides the rest.
    /// </summary>
    public GameObject[] strike1CostCircles;

    [Header("Strike 2 Block")]
    public GameObject strike2Block;
    public TextMeshProUGUI strike2NameText;
    public TextMeshProUGUI strike2DamageText;
    public TextMeshProUGUI strike2EffectText;
    public GameObject[] strike2CostCircles;

    [Header("Footer Block")]
    public GameObject[] recallCostCircles;
    
    public GameObject vulnBox;
    public Image vulnColorImage;
    public Image vulnIconImage;
    public TextMeshProUGUI vulnValueText;

    public GameObject resistBox;
    public Image resistColorImage;
    public Image resistIconImage;
    public TextMeshProUGUI resistValueText;

    public TextMeshProUGUI setInfoText;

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

    [Header("Action Buttons")]
    public Button abilityButton;
    public Image abilityHighlight;
    public Button strike1Button;
    public Image strike1Highlight;
    public Button strike2Button;
    public Image strike2Highlight;

    /// <summary>
    /// Shows the collection overlay with the count after an x, e.g. 3 gives "x3"; the panel is only
    /// turned on here, never hidden.
    /// </summary>
    public void SetQuantity(int amount)
    {
        if (quantityPanel != null)
        {
            quantityPanel.SetActive(true);
        }

        if (quantityText != null)
        {
            quantityText.text = "x" + amount;
        }
    }

    /// <summary>
    /// Shows the in-deck count and sets the add and remove buttons' visibility and click actions.
    /// Listeners are cleared first, so calling this again on the same card, for example after each
    /// add, leaves only the latest action wired instead of firing every earlier one too.
    /// </summary>
    public void SetupDeckEditorOverlay(int qtyInDeck, bool canAdd, bool canRemove, Action onAdd, Action onRemove)
    {
        if (qtyInDeckPanel != null) qtyInDeckPanel.SetActive(true);
        if (qtyInDeckText != null) qtyInDeckText.text = qtyInDeck.ToString();

        if (addButton != null)
        {
            addButton.gameObject.SetActive(canAdd);
            // RemoveAllListeners clears only listeners added from code, not persistent ones set in
            // the Inspector, and it runs even when the button is being hidden.
            addButton.onClick.RemoveAllListeners();
            if (onAdd != null) addButton.onClick.AddListener(() => { onAdd(); });
        }

        if (removeButton != null)
        {
            removeButton.gameObject.SetActive(canRemove);
            removeButton.onClick.RemoveAllListeners();
            if (onRemove != null) removeButton.onClick.AddListener(() => { onRemove(); });
        }
    }

    /// <summary>
    /// Everything but the art is applied before this returns. onArtLoaded fires once the art step
    /// ends, whether the sprite loaded, failed, was not found or there is no art Image; it is
    /// skipped only when the view was destroyed or set up again before a found address reached
    /// PerformArtLoad.
    /// </summary>
    public void SetupCard(CardData card, Action onArtLoaded = null)
    {
        // 1. Header Text
        if (nameText != null) nameText.text = card.name;
        if (integrityText != null) integrityText.text = card.integrity.ToString();
        
        // An empty or null stage is shown as Origin, and that same value decides the upgrade box
        // below.
        string stageName = string.IsNullOrEmpty(card.stage) ? "Origin" : card.stage;
        if (stageText != null) stageText.text = stageName;

        if (flavorText != null) flavorText.text = card.flavor;

        if (upgradesFromBox != null)
        {
            // Case-insensitive check: an Origin card, or any card without upgradesFrom, hides the
            // box even if the other field is set.
            if (stageName.ToLower() == "origin" || string.IsNullOrEmpty(card.upgradesFrom))
            {
                upgradesFromBox.SetActive(false);
            }
            else
            {
                upgradesFromBox.SetActive(true);
                if (upgradesFromNameText != null) upgradesFromNameText.text = card.upgradesFrom;
            }
        }

        // 2. Load Card Art via Addressables
        if (cardArtImage != null)
        {
            // Safely clean up memory if a previous card loaded an image (its sprite goes with it)
            if (artLoadHandle.IsValid())
            {
                Addressables.Release(artLoadHandle);
                cardArtImage.sprite = null;
            }
            // The local request number is captured by every callback below; bumping the counter
            // makes all lookups and loads still in flight from earlier calls compare unequal and
            // stop before touching the Image.
            int request = ++artRequest;

            // Build both formats
            string primaryAddress = $"Assets/Images/CardArt/CardArt-{card.setCode}{card.cardNumber:D3}-{card.name}.png";
            
            // The fallback keeps only ASCII letters, digits, hyphens and dots. E.g. set AB, number
            // 7, name "Fire Imp" gives primary CardArt-AB007-Fire Imp.png and fallback
            // CardArt-AB007-FireImp.png; D3 pads the number to three digits.
            string cleanName = System.Text.RegularExpressions.Regex.Replace(card.name, @"[^a-zA-Z0-9\-\.]", "");
            string fallbackAddress = $"Assets/Images/CardArt/CardArt-{card.setCode}{card.cardNumber:D3}-{cleanName}.png";

            // Check if the Primary exists
            Addressables.LoadResourceLocationsAsync(primaryAddress).Completed += (handle) =>
            {
                // The count of returned locations decides between loading this address and trying
                // the fallback.
                if (handle.Result.Count > 0)
                {
                    PerformArtLoad(primaryAddress, onArtLoaded, request);
                }
                else
                {
                    // Check if the Fallback exists
                    Addressables.LoadResourceLocationsAsync(fallbackAddress).Completed += (fHandle) =>
                    {
                        if (fHandle.Result.Count > 0)
                        {
                            PerformArtLoad(fallbackAddress, onArtLoaded, request);
                        }
                        else
                        {
                            // Neither exist! Log both so you can debug which one Unity is mad about.
                            print($"Addressable art not found! Tried:\n1. {primaryAddress}\n2. {fallbackAddress}");
                            // The callback still fires when no art exists, so whatever waits on it
                            // can continue.
                            onArtLoaded?.Invoke(); 
                        }
                        Addressables.Release(fHandle); // Clean up
                    };
                }
                // Location handles are released once their result has been read; the sprite load
                // started in PerformArtLoad keeps its own handle.
                Addressables.Release(handle); // Clean up
            };
        }
        else
        {
            // Without an art Image there is nothing to load, so the callback runs synchronously,
            // before the rest of the card below is filled in.
            onArtLoaded?.Invoke();
        }

        // 3. Apply UI Colors
        Color elementColor = GetElementColor(card.element);
        // Unknown or missing elements get the same color and icon as Null.
        Sprite elementIcon = GetElementIcon(card.element);

        if (innerBackgroundImage != null) innerBackgroundImage.color = elementColor;
        if (elementColorImage != null) elementColorImage.color = elementColor;
        
        if (elementIconImage != null)
        {
            elementIconImage.sprite = elementIcon;
            // Disabling the Image when no sprite is assigned keeps Unity from drawing it as a
            // plain filled rectangle.
            elementIconImage.enabled = (elementIcon != null);
        }

        // 4. Toggle & Setup Ability Block
        if (abilityBlock != null)
        {
            // The block appears only when the card has an ability name; an effect without a name
            // is never shown.
            if (string.IsNullOrEmpty(card.abilityName))
            {
                abilityBlock.SetActive(false);
            }
            else
            {
                abilityBlock.SetActive(true);
                if (abilityNameText != null) abilityNameText.text = card.abilityName;
                if (abilityEffectText != null) abilityEffectText.text = card.abilityEffect; 
            }
        }

        // 5. Toggle & Setup Strike 1
        if (strike1Block != null)
        {
            if (string.IsNullOrEmpty(card.s1Name))
            {
                strike1Block.SetActive(false);
            }
            else
            {
                strike1Block.SetActive(true);
                if (strike1NameText != null) strike1NameText.text = card.s1Name;
                if (strike1DamageText != null) strike1DamageText.text = card.s1Damage.ToString();
                
                if (strike1EffectText != null)
                {
                    // The effect line hides itself when empty, while name, damage and costs still
                    // show.
                    strike1EffectText.gameObject.SetActive(!string.IsNullOrEmpty(card.s1Effect));
                    strike1EffectText.text = card.s1Effect;
                }

                // Expands the per-element counts into one entry per cost point, always in Pyro,
                // Terra, Volt, Bio, Hydro, Aether, Null order; e.g. 2 Pyro and 1 Null give Pyro,
                // Pyro, Null, filling the first three circles. A zero or negative count adds
                // nothing.
                List<string> s1Costs = new List<string>();
                for (int i=0; i<card.s1CostPyro; i++) s1Costs.Add("Pyro");
                for (int i=0; i<card.s1CostTerra; i++) s1Costs.Add("Terra");
                for (int i=0; i<card.s1CostVolt; i++) s1Costs.Add("Volt");
                for (int i=0; i<card.s1CostBio; i++) s1Costs.Add("Bio");
                for (int i=0; i<card.s1CostHydro; i++) s1Costs.Add("Hydro");
                for (int i=0; i<card.s1CostAether; i++) s1Costs.Add("Aether");
                for (int i=0; i<card.s1CostNull; i++) s1Costs.Add("Null");
                
                SetupCostCircles(strike1CostCircles, s1Costs);
            }
        }

        // 6. Toggle & Setup Strike 2
        if (strike2Block != null)
        {
            if (string.IsNullOrEmpty(card.s2Name))
            {
                strike2Block.SetActive(false);
            }
            else
            {
                strike2Block.SetActive(true);
                if (strike2NameText != null) strike2NameText.text = card.s2Name;
                if (strike2DamageText != null) strike2DamageText.text = card.s2Damage.ToString();
                
                if (strike2EffectText != null)
                {
                    strike2EffectText.gameObject.SetActive(!string.IsNullOrEmpty(card.s2Effect));
                    strike2EffectText.text = card.s2Effect;
                }

                // Same expansion and ordering as Strike 1, into strike2CostCircles.
                List<string> s2Costs = new List<string>();
                for (int i=0; i<card.s2CostPyro; i++) s2Costs.Add("Pyro");
                for (int i=0; i<card.s2CostTerra; i++) s2Costs.Add("Terra");
                for (int i=0; i<card.s2CostVolt; i++) s2Costs.Add("Volt");
                for (int i=0; i<card.s2CostBio; i++) s2Costs.Add("Bio");
                for (int i=0; i<card.s2CostHydro; i++) s2Costs.Add("Hydro");
                for (int i=0; i<card.s2CostAether; i++) s2Costs.Add("Aether");
                for (int i=0; i<card.s2CostNull; i++) s2Costs.Add("Null");
                
                SetupCostCircles(strike2CostCircles, s2Costs);
            }
        }

        // 7. Footer Block (Recall Costs & Stats)
        List<string> recallCosts = new List<string>();
        // Recall cost carries no element, so a recall of 2 lights the first two circles as Null;
        // this runs even without a recall array because SetupCostCircles returns early on null.
        for (int i = 0; i < card.recall; i++) recallCosts.Add("Null");
        
        SetupCostCircles(recallCostCircles, recallCosts);

        if (vulnBox != null)
        {
            // Hidden when vuln is empty or the word none in any casing; otherwise colored and
            // given an icon for that element name through the same helpers as the header.
            if (string.IsNullOrEmpty(card.vuln) || card.vuln.ToLower() == "none")
            {
                vulnBox.SetActive(false);
            }
            else
            {
                vulnBox.SetActive(true);
                if (vulnColorImage != null) vulnColorImage.color = GetElementColor(card.vuln);
                if (vulnIconImage != null)
                {
                    vulnIconImage.sprite = GetElementIcon(card.vuln);
                    vulnIconImage.enabled = (vulnIconImage.sprite != null);
                }
                // Shown as a multiplier, e.g. vulnValue 2 shows "x 2".
                if (vulnValueText != null) vulnValueText.text = "x " + card.vulnValue.ToString();
            }
        }

        if (resistBox != null)
        {
            if (string.IsNullOrEmpty(card.resist) || card.resist.ToLower() == "none")
            {
                resistBox.SetActive(false);
            }
            else
            {
                resistBox.SetActive(true);
                if (resistColorImage != null) resistColorImage.color = GetElementColor(card.resist);
                if (resistIconImage != null)
                {
                    resistIconImage.sprite = GetElementIcon(card.resist);
                    resistIconImage.enabled = (resistIconImage.sprite != null);
                }
                // The resistance value is shown as the bare number, e.g. 20 shows "20".
                if (resistValueText != null) resistValueText.text = card.resistValue.ToString();
            }
        }

        if (setInfoText != null)
        {
            // Only the first character of rarity is shown, e.g. Rare gives R; an empty rarity
            // leaves nothing after the space.
            string rarityInitial = string.IsNullOrEmpty(card.rarity) ? "" : card.rarity.Substring(0, 1);
            string formattedCardNumber = card.cardNumber.ToString("D3");
            string formattedSetSize = card.setTotal.ToString("D3");
            // E.g. set AB, card 7 of 120, rarity Rare formats as "AB-007/120 R"; D3 pads to three
            // digits but never truncates, so 1234 stays 1234.
            setInfoText.text = $"{card.setCode}-{formattedCardNumber}/{formattedSetSize} {rarityInitial}";
        }
    }

    /// <summary>
    /// Shows each action button and its highlight only while inspecting and when that action is
    /// allowed, and wires the click to the matching method on the BoardCard. A pair is skipped
    /// entirely unless both its button and highlight are assigned. Listeners are cleared on every
    /// call, so hiding a button also drops its old action and repeated calls never stack handlers.
    /// </summary>
    public void ToggleActionButtons(bool isInspecting, BoardCard card, bool canUseAbility, bool canUseS1, bool canUseS2)
    {
        // A usable action gets a partly transparent green highlight and an unusable one a fully
        // transparent color, so the highlight Image itself never needs disabling.
        Color hoverGreen = new Color32(0, 255, 0, 190);
        Color clearWhite = new Color32(255, 255, 255, 0);

        // Ability
        if (abilityButton != null && abilityHighlight != null)
        {
            bool showAbility = isInspecting && canUseAbility;
            abilityButton.gameObject.SetActive(showAbility);
            abilityHighlight.color = showAbility ? hoverGreen : clearWhite;
            
            abilityButton.onClick.RemoveAllListeners();
            // The lambda captures card, so the click acts on the BoardCard passed in this call.
            if (showAbility) abilityButton.onClick.AddListener(() => { card.UseAbility(); });
        }

        // Strike 1
        if (strike1Button != null && strike1Highlight != null)
        {
            bool showS1 = isInspecting && canUseS1;
            strike1Button.gameObject.SetActive(showS1);
            strike1Highlight.color = showS1 ? hoverGreen : clearWhite;
            
            strike1Button.onClick.RemoveAllListeners();
            if (showS1) strike1Button.onClick.AddListener(() => { card.UseStrike1(); });
        }

        // Strike 2
        if (strike2Button != null && strike2Highlight != null)
        {
            bool showS2 = isInspecting && canUseS2;
            strike2Button.gameObject.SetActive(showS2);
            strike2Highlight.color = showS2 ? hoverGreen : clearWhite;
            
            strike2Button.onClick.RemoveAllListeners();
            if (showS2) strike2Button.onClick.AddListener(() => { card.UseStrike2(); });
        }
    }

    /// <summary>
    /// Starts the sprite load for an address the lookup found. this == null uses Unity's
    /// destroyed-object check; both early returns happen before any handle is stored, so the newer
    /// call's handle is left untouched and onArtLoaded is not invoked.
    /// </summary>
    void PerformArtLoad(string address, Action onArtLoaded, int request)
    {
        // The view was destroyed or set up for another card while the lookup ran
        if (this == null || request != artRequest) return;

        // Stored so the next SetupCard or OnDestroy can release this sprite.
        artLoadHandle = Addressables.LoadAssetAsync<Sprite>(address);

        artLoadHandle.Completed += (loadHandle) =>
        {
            // Checked again on completion: without it, a SetupCard call made during this load
            // would have its art overwritten by the older sprite. onArtLoaded fires in every case,
            // including a failed load.
            if (loadHandle.Status == AsyncOperationStatus.Succeeded && cardArtImage != null && request == artRequest)
            {
                cardArtImage.sprite = loadHandle.Result;
            }
            onArtLoaded?.Invoke();
        };
    }

    /// <summary>
    /// Releases the last loaded sprite; lookups still pending end later and are stopped by the this
    /// == null check in PerformArtLoad.
    /// </summary>
    void OnDestroy()
    {
        if (artLoadHandle.IsValid())
        {
            Addressables.Release(artLoadHandle);
        }
    }

    // --- HELPER METHODS ---

    void SetupCostCircles(GameObject[] circles, List<string> costs)
    {
        // Null or empty slot arrays are a no-op, so a card without circles for a block still sets
        // up.
        if (circles == null || circles.Length == 0) return;

        for (int i = 0; i < circles.Length; i++)
        {
            if (circles[i] != null)
            {
                // Slots past the number of costs are hidden; costs past the number of slots are
                // not drawn.
                if (i < costs.Count)
                {
                    circles[i].SetActive(true);
                    var circleImages = circles[i].GetComponentsInChildren<Image>();
                    // Relies on the slot hierarchy: of the Images GetComponentsInChildren returns,
                    // the second gets the element color and the third the icon; a slot with fewer
                    // than three is shown but left untinted.
                    if (circleImages.Length >= 3)
                    {
                        circleImages[1].color = GetElementColor(costs[i]);
                        circleImages[2].sprite = GetElementIcon(costs[i]);
                        circleImages[2].enabled = (circleImages[2].sprite != null);
                    }
                }
                else
                {
                    circles[i].SetActive(false);
                }
            }
        }
    }

    Color GetElementColor(string element)
    {
        // Starts at the same hex as the null case, so a null input, unknown names and Null share
        // one color; matching is case-insensitive.
        string hex = "#6B7280"; 
        switch (element?.ToLower())
        {
            case "pyro":   hex = "#EF4444"; break;
            case "terra":  hex = "#F97316"; break;
            case "volt":   hex = "#EAB308"; break;
            case "bio":    hex = "#22C55E"; break;
            case "hydro":  hex = "#3B82F6"; break;
            case "aether": hex = "#A855F7"; break;
            case "null":   hex = "#6B7280"; break;
        }
        
        // Color.gray is returned only if a hex string fails to parse.
        if (ColorUtility.TryParseHtmlString(hex, out Color newCol)) return newCol;
        return Color.gray;
    }

    Sprite GetElementIcon(string element)
    {
        switch (element?.ToLower())
        {
            case "pyro":   return pyroIcon;
            case "terra":  return terraIcon;
            case "volt":   return voltIcon;
            case "bio":    return bioIcon;
            case "hydro":  return hydroIcon;
            case "aether": return aetherIcon;
            case "null":   return nullIcon;
            // Unknown names and a null element get nullIcon, matching how GetElementColor treats
            // them.
            default:       return nullIcon;
        }
    }
}
