using UnityEngine;
using TMPro;
using System.Collections;

[RequireComponent(typeof(CanvasGroup))]
public class FloatingCombatText : MonoBehaviour
{
    public TextMeshProUGUI textMesh;
    [Header("Animation Settings")]
    public float floatSpeed = 50f; // How many pixels it floats up
    public float fadeDuration = 1.2f; // How long it takes to fade out

    private CanvasGroup canvasGroup;

    void Awake()
    {
        canvasGroup = GetComponent<CanvasGroup>();
        if (textMesh == null)
        {
            textMesh = GetComponentInChildren<TextMeshProUGUI>();
        }
    }

    // Call this immediately after instantiating
    public void Setup(int amount, bool isHeal)
    {
        if (isHeal)
        {
            textMesh.text = "+" + amount.ToString();
            textMesh.color = new Color32(16, 185, 129, 255); // Emerald Green
        }
        else
        {
            textMesh.text = "-" + amount.ToString();
            textMesh.color = new Color32(239, 68, 68, 255); // Rose Red
        }

        // Add a tiny bit of positional randomness so consecutive damage numbers don't stack exactly on top of each other
        transform.localPosition += new Vector3(Random.Range(-20f, 20f), Random.Range(-10f, 10f), 0f);

        StartCoroutine(AnimateAndDestroy());
    }

    private IEnumerator AnimateAndDestroy()
    {
        float timer = 0f;
        Vector3 startPos = transform.localPosition;

        // A fadeDuration of 0 or less skips the loop and destroys the object during Setup.
        while (timer < fadeDuration)
        {
            timer += Time.deltaTime;
            float progress = timer / fadeDuration;

            // Float upward
            transform.localPosition = startPos + new Vector3(0, floatSpeed * progress, 0);

            // Fade out during the second half of the animation
            if (progress > 0.5f)
            {
                // Alpha goes from 1 to 0 over the second half, so progress 0.75 gives 0.5.
                canvasGroup.alpha = 1f - ((progress - 0.5f) * 2f);
            }

            yield return null;
        }

        Destroy(gameObject);
    }
}
