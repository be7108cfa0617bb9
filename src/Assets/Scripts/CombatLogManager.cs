/*
 * Keeps an on-screen log of combat messages. AddLog stamps each message with the clock time and a
 * turn label, echoes it to the console, adds a prefab entry, trims the oldest entry and scrolls to
 * the newest. Callers use the static Instance, which Awake sets, so the last instance to wake up
 * wins.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class CombatLogManager : MonoBehaviour
{
    public static CombatLogManager Instance;

    [Header("UI References")]
    public ScrollRect scrollRect;
    public Transform contentContainer;
    public GameObject logEntryPrefab;

    [Header("Settings")]
    public int maxLogEntries = 100; // Prevent memory leak over long battles

    private void Awake()
    {
        Instance = this;
    }

    public void AddLog(string message)
    {
        // Without a prefab or container, the message is dropped, console echo included.
        if (logEntryPrefab == null || contentContainer == null) return;

        // Format with timestamp and turn numbers
        string timeStr = System.DateTime.Now.ToString("HH:mm:ss");
        string currentTurnStr = "---";
        if (TurnManager.Instance != null)
        {
            if (TurnManager.Instance.currentTurn == TurnManager.PlayerTurn.Setup)
            {
                currentTurnStr = "SETUP";
            }
            else if (TurnManager.Instance.currentTurn == TurnManager.PlayerTurn.GameOver)
            {
                currentTurnStr = "END";
            }
            else
            {
                // Example: "PT3" when Player1 moves on turn 3. Any state other than Player1, Setup
                // and GameOver reads as "OT".
                string prefix = TurnManager.Instance.currentTurn == TurnManager.PlayerTurn.Player1 ? "PT" : "OT";
                currentTurnStr = $"{prefix}{TurnManager.Instance.currentTurnNumber}";
            }
        }

        string formattedMessage = $"<color=#9CA3AF>[{timeStr}] [{currentTurnStr}]</color> {message}";
        Debug.Log(formattedMessage);

        // Instantiate prefab under the Vertical Layout Group content
        GameObject logEntry = Instantiate(logEntryPrefab, contentContainer);
        TextMeshProUGUI textComp = logEntry.GetComponentInChildren<TextMeshProUGUI>();
        if (textComp != null)
        {
            textComp.text = formattedMessage;
            textComp.ForceMeshUpdate(); // Recalculate preferred size
        }

        // Clean up old entries index 0 is oldest
        if (contentContainer.childCount > maxLogEntries)
        {
            Transform oldest = contentContainer.GetChild(0);
            oldest.SetParent(null); // Destroy waits for the frame's end: leave the count now
            Destroy(oldest.gameObject);
        }

        // Auto-scroll to bottom: Wait until UI update layout rebuilds
        StartCoroutine(ScrollToBottom(logEntry.GetComponent<RectTransform>()));
    }

    private IEnumerator ScrollToBottom(RectTransform newLogRect)
    {
        // Rebuild layouts
        if (newLogRect != null)
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(newLogRect);
        }
        if (contentContainer != null)
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(contentContainer.GetComponent<RectTransform>());
        }

        // Waiting until the frame ends lets the new content height apply first. A position of 0 is
        // the bottom.
        yield return new WaitForEndOfFrame();

        if (scrollRect != null)
        {
            scrollRect.verticalNormalizedPosition = 0f;
        }
    }
}
