/*
 * Shows one flux element attached to a card as an icon tinted to the element's color, with a
 * count. The count starts at 1, changes one step at a time, and the object destroys itself once
 * the count drops to zero.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class AttachedFluxUI : MonoBehaviour
{
    public string element;
    public Image fluxIcon;
    public TextMeshProUGUI quantityText;

    private int quantity = 1;

    public void Setup(string newElement, Color elementColor, Sprite iconSprite)
    {
        element = newElement;
        if (fluxIcon != null)
        {
            fluxIcon.color = elementColor;
            if (iconSprite != null) fluxIcon.sprite = iconSprite;
        }
        UpdateQuantityText();
    }

    public void AddOne()
    {
        quantity++;
        UpdateQuantityText();
    }

    public void RemoveOne()
    {
        quantity--;
        if (quantity <= 0)
        {
            Destroy(gameObject);
        }
        else
        {
            UpdateQuantityText();
        }
    }

    private void UpdateQuantityText()
    {
        if (quantityText != null) quantityText.text = quantity.ToString();
    }
}
