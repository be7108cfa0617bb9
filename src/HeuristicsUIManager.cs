using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

public class HeuristicsUIManager : MonoBehaviour
{
    /// <summary>
    /// Set in every Awake, so the last instance to wake is the one kept.
    /// </summary>
    public static HeuristicsUIManager Instance;

    [Header("UI Panels")]
    public GameObject heuristicScorePanel;
    public GameObject heuristicsLogPanel;
    
    [Header("Score Elements")]
    public TextMeshProUGUI heuristicScoreText;
    
    [Header("Log Elements")]
    public ScrollRect heuristicsLogScrollView;
    public Transform heuristicsLogContent;
    public GameObject heuristicsLogEntryPrefab;

    // Internal state
    private bool isVisible = false;
    private Dictionary<string, int> previousBreakdown = new Dictionary<string, int>();

    void Awake()
    {
        Instance = this;
        
        // Default: Hidden
        if (heuristicScorePanel != null)
            heuristicScorePanel.SetActive(false);
        
        if (heuristicsLogPanel != null)
            heuristicsLogPanel.SetActive(false);
    }

    public void ToggleUI()
    {
        isVisible = !isVisible;

        if (heuristicScorePanel != null)
            heuristicScorePanel.SetActive(isVisible);
            
        if (heuristicsLogPanel != null)
            heuristicsLogPanel.SetActive(isVisible);

        // Force refresh when opening so we see data immediately
        if (isVisible)
        {
            ForceRefreshUI();
        }
    }

    void Update()
    {
        // OPTIMIZATION: Only update logic if the UI is actually visible
        if (!isVisible) return;

        // 1. Calculate current board state
        var currentBreakdown = AIBoardEvaluator.EvaluateBoardDetailed();
        
        // 2. Efficiency check: Only update if numbers actually changed
        bool hasChanged = false;
        // A differing count means keys were added or removed, so the per-key comparison is
        // skipped.
        if (previousBreakdown.Count != currentBreakdown.Count) 
        {
            hasChanged = true;
        }
        else 
        {
            foreach (var kvp in currentBreakdown)
            {
                if (!previousBreakdown.ContainsKey(kvp.Key) || previousBreakdown[kvp.Key] != kvp.Value)
                {
                    hasChanged = true;
                    break;
                }
            }
        }

        if (hasChanged)
        {
            previousBreakdown = currentBreakdown;
            RefreshUI(currentBreakdown);
        }
    }

    // Used when opening the panel to ensure data is fresh
    void ForceRefreshUI()
    {
        // Resets the baseline so the next Update sees no change and does not rebuild a second
        // time.
        previousBreakdown = AIBoardEvaluator.EvaluateBoardDetailed();
        RefreshUI(previousBreakdown);
    }

    void RefreshUI(Dictionary<string, int> breakdown)
    {
        // 1. Clear old logs
        foreach (Transform child in heuristicsLogContent)
        {
            Destroy(child.gameObject);
        }

        // 2. Spawn new log entries
        foreach (var kvp in breakdown)
        {
            // Skip zero-impact rules to keep the log clean
            if (kvp.Value == 0) continue;
            
            CreateLogEntry(kvp.Key, kvp.Value);
        }

        // 3. Calculate total for the big score text
        int totalScore = breakdown.Values.Sum();
        UpdateScoreText(totalScore);

        // 4. Force layout rebuild so the scroll rect works correctly
        StartCoroutine(RebuildLayoutRoutine());
    }

    void UpdateScoreText(int score)
    {
        if (heuristicScoreText == null) return;

        // Color Logic: Red for positive, Blue for negative, White for neutral
        string colorTag = score > 0 ? "#EF4444" : (score < 0 ? "#3B82F6" : "#FFFFFF");
        string sign = score > 0 ? "+" : (score < 0 ? "-" : "");
        
        // Example: -1500 becomes "-1,500" in blue (separators depend on the current culture). The
        // sign is written separately because the number is printed as its absolute value.
        heuristicScoreText.text = $"<color={colorTag}>{sign}{Mathf.Abs(score):N0}</color>";
    }

    void CreateLogEntry(string ruleName, int value)
    {
        if (heuristicsLogEntryPrefab == null || heuristicsLogContent == null) return;

        GameObject entryObj = Instantiate(heuristicsLogEntryPrefab, heuristicsLogContent);
        TextMeshProUGUI txt = entryObj.GetComponent<TextMeshProUGUI>();
        
        // The prefab's text may sit on a child rather than the root.
        if (txt == null) txt = entryObj.GetComponentInChildren<TextMeshProUGUI>();

        if (txt != null)
        {
            // RefreshUI skips zero values, so an entry is only ever positive or negative.
            string color = value > 0 ? "#EF4444" : "#3B82F6";
            string sign = value > 0 ? "+" : "-";
            
            txt.text = $"<color={color}>{sign}{Mathf.Abs(value):N0}</color> ({ruleName})";
            
            // Generates the text mesh now, so the entry's size is known before the layout rebuild.
            txt.ForceMeshUpdate(true, false);
        }
    }

    IEnumerator RebuildLayoutRoutine()
    {
        // Destroy only removes the old entries after this frame's update, so waiting for the end
        // of the frame keeps them out of the rebuilt layout.
        yield return new WaitForEndOfFrame();
        
        if (heuristicsLogContent != null)
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(heuristicsLogContent.GetComponent<RectTransform>());
        }

        // Scroll to top
        if (heuristicsLogScrollView != null)
        {
            // A value of 1 is the top of the scroll range.
            heuristicsLogScrollView.verticalNormalizedPosition = 1f;
        }
    }
}
