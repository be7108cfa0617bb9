// Builder of the Match scene: the board's zones, the card prefabs, and the managers with every field they read.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Builds the Match scene and fills each manager's public fields directly with the objects it
/// reads. Host.Boot registers this builder under the name "Match".
/// </summary>
public static class MatchScene
{
    public static void Build()
    {
        Transform canvas = Kit.Canvas();
        // Every template built below lives under this inactive holder and is handed to the
        // managers as a prefab field: board card, floating text, grid slot, log and heuristic
        // entries.
        Transform prefabs = Kit.Prefabs(canvas);
        Transform board = Kit.Node("Board", canvas).transform;
        Transform managers = Kit.Node("Managers", canvas).transform;

        GameController gc = Kit.Add<GameController>("GameController", managers);
        gc.boardCardWrapperPrefab = BoardCardPrefab(prefabs);
        gc.floatingTextPrefab = FloatingTextPrefab(prefabs);
        gc.starterDecksJson = Kit.StarterDecks();
        // Each zone gets an Image and a BoardZone carrying its type and side; hand zones also get
        // a HorizontalLayoutGroup.
        gc.playerHandZone = Zone("PlayerHand", board, BoardZone.ZoneType.Hand, false);
        gc.playerDeckZone = Zone("PlayerDeck", board, BoardZone.ZoneType.Deck, false);
        gc.playerVanguardZone = Zone("PlayerVanguard", board, BoardZone.ZoneType.Vanguard, false);
        gc.playerRearguardZones = Rearguards("PlayerRearguards", board, false);
        gc.playerDiscardZone = Zone("PlayerDiscard", board, BoardZone.ZoneType.Discard, false);
        gc.opponentHandZone = Zone("OpponentHand", board, BoardZone.ZoneType.Hand, true);
        gc.opponentDeckZone = Zone("OpponentDeck", board, BoardZone.ZoneType.Deck, true);
        gc.opponentVanguardZone = Zone("OpponentVanguard", board, BoardZone.ZoneType.Vanguard, true);
        gc.opponentRearguardZones = Rearguards("OpponentRearguards", board, true);
        gc.opponentDiscardZone = Zone("OpponentDiscard", board, BoardZone.ZoneType.Discard, true);
        // The two shared zones are marked as not belonging to the opponent.
        gc.sharedPlayZone = Zone("PlayZone", board, BoardZone.ZoneType.PlayZone, false);
        gc.sharedDomainZone = Zone("DomainZone", board, BoardZone.ZoneType.Domain, false);

        Transform hud = Kit.Node("Hud", canvas).transform;
        TurnManager turns = Kit.Add<TurnManager>("TurnManager", managers);
        turns.turnText = Kit.Text("TurnText", hud);
        turns.turnNumberText = Kit.Text("TurnNumberText", hud);
        turns.gamePhaseText = Kit.Text("PhaseText", hud);
        turns.endTurnButton = Kit.Button("EndTurnButton", hud, "END TURN");
        // The button's label is the "Label" text child that Kit.Button adds. The hud is active, so
        // the default search finds it.
        turns.endTurnButtonText = turns.endTurnButton.GetComponentInChildren<TextMeshProUGUI>();

        // The prompt panel starts inactive and is shared: MatchManager and TargetingPromptManager
        // are given the same panel, texts and buttons.
        GameObject prompt = Kit.Node("MessagePrompt", canvas, false);
        MatchManager match = Kit.Add<MatchManager>("MatchManager", managers);
        match.playerNameText = Kit.Text("PlayerName", hud);
        match.opponentNameText = Kit.Text("OpponentName", hud);
        match.playerSparkImages = Sparks("PlayerSparks", hud);
        match.opponentSparkImages = Sparks("OpponentSparks", hud);
        match.messagePromptPanel = prompt;
        match.messagePromptTitleText = Kit.Text("TitleText", prompt.transform);
        match.messagePromptText = Kit.Text("BodyText", prompt.transform);
        match.messagePromptButton1 = Kit.Button("Button1", prompt.transform, "");
        // Passing true lets the search include inactive objects. Without it the label would not be
        // found, because the prompt panel is inactive.
        match.messagePromptButton1Text = match.messagePromptButton1.GetComponentInChildren<TextMeshProUGUI>(true);
        match.messagePromptButton2 = Kit.Button("Button2", prompt.transform, "");
        match.messagePromptButton2Text = match.messagePromptButton2.GetComponentInChildren<TextMeshProUGUI>(true);
        // Unlike the prompt, the escape menu is created active.
        match.escapePanel = Kit.Node("EscapeMenu", canvas);
        match.matchInfoText = Kit.Text("MatchInfoText", match.escapePanel.transform);
        match.backToGameButton = Kit.Button("BackToGameButton", match.escapePanel.transform, "BACK TO GAME");
        match.quitMatchButton = Kit.Button("QuitMatchButton", match.escapePanel.transform, "QUIT MATCH");

        TargetingPromptManager targeting = Kit.Add<TargetingPromptManager>("TargetingPromptManager", managers);
        // These are the same objects assigned to MatchManager above, so both managers write into
        // one panel.
        targeting.messagePromptPanel = prompt;
        targeting.messagePromptTitleText = match.messagePromptTitleText;
        targeting.messagePromptText = match.messagePromptText;
        targeting.messagePromptButton1 = match.messagePromptButton1;
        targeting.messagePromptButton1Text = match.messagePromptButton1Text;
        targeting.messagePromptButton2 = match.messagePromptButton2;
        targeting.messagePromptButton2Text = match.messagePromptButton2Text;

        CardPickerManager picker = Kit.Add<CardPickerManager>("CardPickerManager", managers);
        picker.pickerPanel = Kit.Node("CardPicker", canvas);
        picker.pickerText = Kit.Text("PickerText", picker.pickerPanel.transform);
        picker.confirmButton = Kit.Button("ConfirmButton", picker.pickerPanel.transform, "CONFIRM");
        picker.scrollViewContent = Kit.Node("Content", picker.pickerPanel.transform).transform;
        picker.gridSlotWrapperPrefab = Kit.GridSlotPrefab(prefabs);
        // LogicInterpreter is wired to the picker created just above.
        Kit.Add<LogicInterpreter>("LogicInterpreter", managers).cardPickerManager = picker;

        // Difficulty comes from Host.options, so this works only when Boot has stored the options
        // before this scene loads.
        Kit.Add<OpponentAI>("OpponentAI", managers).difficulty = Host.options.difficulty;

        CombatLogManager combatLog = Kit.Add<CombatLogManager>("CombatLogManager", managers);
        combatLog.scrollRect = Kit.Add<ScrollRect>("CombatLog", canvas);
        // One content object serves as both the ScrollRect's content and the container the log
        // manager fills.
        combatLog.contentContainer = combatLog.scrollRect.content = (RectTransform)Kit.Node("Content", combatLog.scrollRect.transform).transform;
        // A log entry template is just a bare text object.
        combatLog.logEntryPrefab = TextPrefab("LogEntry", prefabs);

        HeuristicsUIManager heuristics = Kit.Add<HeuristicsUIManager>("HeuristicsUIManager", managers);
        heuristics.heuristicScorePanel = Kit.Node("HeuristicScore", canvas);
        heuristics.heuristicScoreText = Kit.Text("ScoreText", heuristics.heuristicScorePanel.transform);
        heuristics.heuristicsLogPanel = Kit.Node("HeuristicsLog", canvas);
        heuristics.heuristicsLogScrollView = Kit.Add<ScrollRect>("ScrollView", heuristics.heuristicsLogPanel.transform);
        // The same pattern as the combat log: the content is shared by the scroll view and the
        // manager.
        heuristics.heuristicsLogContent = heuristics.heuristicsLogScrollView.content = (RectTransform)Kit.Node("Content", heuristics.heuristicsLogScrollView.transform).transform;
        heuristics.heuristicsLogEntryPrefab = TextPrefab("HeuristicEntry", prefabs);
    }

    private static BoardZone Zone(string name, Transform parent, BoardZone.ZoneType type, bool opponent)
    {
        GameObject go = Kit.Node(name, parent);
        go.AddComponent<Image>();
        // Only hand zones lay their cards out in a row.
        if (type == BoardZone.ZoneType.Hand) go.AddComponent<HorizontalLayoutGroup>();
        BoardZone zone = go.AddComponent<BoardZone>();
        zone.zoneType = type;
        zone.isOpponentZone = opponent;
        return zone;
    }

    // The Rearguard zones side by side under one row object
    private static BoardZone[] Rearguards(string rowName, Transform parent, bool opponent)
    {
        Transform row = Kit.Node(rowName, parent).transform;
        BoardZone[] zones = new BoardZone[3];
        for (int i = 0; i < zones.Length; i++) zones[i] = Zone("Rearguard" + (i + 1), row, BoardZone.ZoneType.Rearguard, opponent);
        return zones;
    }

    private static Image[] Sparks(string name, Transform parent)
    {
        Transform row = Kit.Node(name, parent).transform;
        // Five spark images, Spark1 to Spark5, per side.
        Image[] sparks = new Image[5];
        for (int i = 0; i < sparks.Length; i++) sparks[i] = Kit.Add<Image>("Spark" + (i + 1), row);
        return sparks;
    }

    private static GameObject BoardCardPrefab(Transform prefabs)
    {
        GameObject wrapper = Kit.Node("BoardCard", prefabs);
        BoardCard card = wrapper.AddComponent<BoardCard>();
        wrapper.AddComponent<DraggableCard>();
        // The out arguments write the three card views straight into the BoardCard's fields.
        Kit.CardViews(wrapper.transform, out card.picoUI, out card.commandUI, out card.fluxUI);
        // The back, gear, damage and condition panels start hidden; the attached-flux panel starts
        // active.
        card.cardBackVisual = Kit.Node("CardBack", wrapper.transform, false);
        card.attachedFluxPanel = Kit.Node("AttachedFlux", wrapper.transform).transform;
        // The attached-flux entry template is filled by Kit.Fill and kept under the prefab holder,
        // not under the card.
        card.attachedFluxPrefab = Kit.Fill(Kit.Add<AttachedFluxUI>("AttachedFluxEntry", prefabs)).gameObject;
        card.attachedGearPanel = Kit.Node("AttachedGear", wrapper.transform, false);
        card.attachedGearText = Kit.Text("GearText", card.attachedGearPanel.transform);
        card.damagePanel = Kit.Node("Damage", wrapper.transform, false);
        card.damageText = Kit.Text("DamageText", card.damagePanel.transform);
        card.conditionPanel = Kit.Node("Conditions", wrapper.transform, false);
        card.conditionText = Kit.Text("ConditionText", card.conditionPanel.transform);
        // Kit.Fill creates these buttons named after their fields but with no label. The label is
        // taken from that name, so "abilityButton" becomes "ABILITY" and "strike1Button" becomes
        // "STRIKE1". All three start hidden.
        foreach (GameObject button in new[] { card.picoUI.abilityButton.gameObject, card.picoUI.strike1Button.gameObject, card.picoUI.strike2Button.gameObject })
        {
            Kit.Text("Label", button.transform, button.name.Replace("Button", "").ToUpperInvariant());
            button.SetActive(false);
        }
        return wrapper;
    }

    private static GameObject FloatingTextPrefab(Transform prefabs)
    {
        FloatingCombatText floating = Kit.Add<FloatingCombatText>("FloatingText", prefabs);
        // The floating text's textMesh is its own child text object.
        floating.textMesh = Kit.Text("Text", floating.transform);
        return floating.gameObject;
    }

    private static GameObject TextPrefab(string name, Transform prefabs) => Kit.Text(name, prefabs).gameObject;
}
