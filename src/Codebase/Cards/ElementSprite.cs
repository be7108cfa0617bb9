using UnityEngine;

// Pairs an element name with the icon shown for it (BoardCard.elementIcons)
[System.Serializable]
public class ElementSprite
{
    /// <summary>
    /// Unity serializes these public fields, so they are set in the inspector.
    /// </summary>
    public string elementName;
    public Sprite icon;
}
