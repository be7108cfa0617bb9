// Builder of the DeckManager scene: the hub (equipped deck, deck tiles, Equip/Edit/Delete/New/Back), the editor
// (collection grid in a scroll view, type toggles, sort dropdown, deck name, count, in-deck list, Save/Cancel),
// the card viewer rig and fuzz, the message and confirm prompts, and the row and tile prefabs.
using UnityEngine;
using UnityEngine.UI;

public static class DeckManagerScene
{
    public static void Build()
    {
        Transform canvas = Kit.Canvas();
        Transform prefabs = Kit.Prefabs(canvas);
        DeckManager manager = Kit.Add<DeckManager>("DeckManager", canvas);
        Transform root = manager.transform;

        // Hub
        manager.deckHubPanel = Kit.Node("HubPanel", root);
        // The widgets below are parented to the hub panel's transform, so they are shown or hidden
        // together with that panel.
        Transform hub = manager.deckHubPanel.transform;
        manager.equippedDeckNameText = Kit.Text("EquippedDeckNameText", hub);
        manager.equippedDeckContentArea = Kit.Node("EquippedDeck", hub).transform;
        manager.myDecksContentArea = Kit.Node("MyDecks", hub).transform;
        // The fields hold the buttons' GameObjects rather than the Button components. The NEW DECK
        // and BACK buttons are not kept in any field.
        manager.equipButtonObj = Kit.Button("EquipButton", hub, "EQUIP", manager.OnClick_EquipDeck).gameObject;
        manager.editButtonObj = Kit.Button("EditButton", hub, "EDIT", manager.OnClick_EditDeck).gameObject;
        manager.deleteButtonObj = Kit.Button("DeleteButton", hub, "DELETE", manager.OnClick_DeleteDeck).gameObject;
        Kit.Button("NewButton", hub, "NEW DECK", manager.OnClick_NewDeck);
        Kit.Button("BackButton", hub, "BACK", manager.OnClick_Back);

        // Editor: the collection grid scrolls inside a viewport (sizes as laid out in the scene)
        manager.deckEditorPanel = Kit.Node("EditorPanel", root);
        Transform editor = manager.deckEditorPanel.transform;
        manager.collectionScrollRect = Kit.Add<ScrollRect>("CollectionScroll", editor);
        // The node transforms are cast to RectTransform so that their sizeDelta can be set below.
        RectTransform viewport = (RectTransform)Kit.Node("Viewport", manager.collectionScrollRect.transform).transform;
        RectTransform grid = (RectTransform)Kit.Node("Grid", viewport).transform;
        viewport.sizeDelta = new Vector2(1200f, 600f);
        // The grid is four times the viewport's height: 2400 against 600 leaves 1800 units to
        // scroll vertically. The widths are equal at 1200, so there is no sideways range.
        grid.sizeDelta = new Vector2(1200f, 2400f);
        manager.collectionScrollRect.viewport = viewport;
        manager.collectionScrollRect.content = grid;
        // The same grid serves as the scroll rect's content and as the manager's collection grid,
        // so slots the manager adds there move with the scroll.
        manager.collectionGridContent = grid;
        manager.gridSlotWrapperPrefab = Kit.GridSlotPrefab(prefabs);

        Transform filters = Kit.Node("Filters", editor).transform;
        manager.picoToggle = Kit.Toggle("PicoToggle", filters);
        manager.agentToggle = Kit.Toggle("AgentToggle", filters);
        manager.gearToggle = Kit.Toggle("GearToggle", filters);
        manager.domainToggle = Kit.Toggle("DomainToggle", filters);
        manager.fluxToggle = Kit.Toggle("FluxToggle", filters);
        // Unlike in CardIndexScene, all five type toggles start switched on here. No change
        // listener is attached to any of them.
        foreach (Toggle t in new[] { manager.picoToggle, manager.agentToggle, manager.gearToggle, manager.domainToggle, manager.fluxToggle }) t.isOn = true;
        // This shares CardIndexScene's builder, so the sort options and their indices are the same
        // in both scenes.
        manager.sortDropdown = CardIndexScene.SortDropdown(filters);

        manager.deckNameInputField = Kit.Input("DeckNameInput", editor);
        manager.cardCountText = Kit.Text("CardCountText", editor);
        manager.cardsInDeckContentArea = Kit.Node("CardsInDeck", editor).transform;
        Kit.Button("SaveButton", editor, "SAVE", manager.OnClick_SaveDeck);
        Kit.Button("CancelButton", editor, "CANCEL", manager.OnClick_CancelEdit);

        // Viewer and prompts
        manager.cardRigPrefab = Kit.CardRigPrefab(prefabs);
        manager.backgroundFuzz = Kit.Node("BackgroundFuzz", root);

        // Both prompt panels are created active, like the hub and editor panels.
        manager.messagePromptPanel = Kit.Node("MessagePrompt", root);
        manager.messageTitleText = Kit.Text("TitleText", manager.messagePromptPanel.transform);
        manager.messageBodyText = Kit.Text("BodyText", manager.messagePromptPanel.transform);
        // No onClick is passed here or to the confirm buttons below, so these buttons are only
        // stored in the manager's fields.
        manager.messageOkayButton = Kit.Button("OkayButton", manager.messagePromptPanel.transform, "OKAY");

        manager.confirmPromptPanel = Kit.Node("ConfirmPrompt", root);
        manager.confirmTitleText = Kit.Text("TitleText", manager.confirmPromptPanel.transform);
        manager.confirmBodyText = Kit.Text("BodyText", manager.confirmPromptPanel.transform);
        manager.confirmYesButton = Kit.Button("YesButton", manager.confirmPromptPanel.transform, "YES");
        manager.confirmCancelButton = Kit.Button("CancelButton", manager.confirmPromptPanel.transform, "CANCEL");

        // Prefabs: a clickable in-deck row and a clickable deck tile
        GameObject row = Kit.Node("SlimCardRow", prefabs);
        SlimCardRowUI rowUI = row.AddComponent<SlimCardRowUI>();
        // The Image and Button sit on the row object itself and are assigned before Fill runs.
        // Fill therefore skips those two fields and creates children only for the row script's
        // other null UI fields.
        rowUI.cardButtonImage = row.AddComponent<Image>();
        rowUI.cardButton = row.AddComponent<Button>();
        Kit.Fill(rowUI);
        // The row stays under the inactive Prefabs holder and is handed to the manager as a
        // template.
        manager.slimCardRowPrefab = row;

        GameObject tile = Kit.Node("DeckInfoTile", prefabs);
        DeckInfoTileUI tileUI = tile.AddComponent<DeckInfoTileUI>();
        tileUI.backgroundImage = tile.AddComponent<Image>();
        tileUI.tileButton = tile.AddComponent<Button>();
        // This follows the row's pattern: the tile's own Image and Button are set first, then Fill
        // adds children for the remaining null UI fields.
        Kit.Fill(tileUI);
        manager.deckInfoTilePrefab = tile;
    }
}
