// Builder of the CardIndex scene: the gallery grid, type toggles, sort dropdown, card viewer rig and fuzz.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class CardIndexScene
{
    public static void Build()
    {
        Transform canvas = Kit.Canvas();
        // Both templates are parented under the inactive Prefabs holder, so the gallery slot and
        // the rig stay inactive in the running scene.
        Transform prefabs = Kit.Prefabs(canvas);
        CardIndexManager manager = Kit.Add<CardIndexManager>("CardIndex", canvas);
        manager.gridSlotWrapperPrefab = Kit.GridSlotPrefab(prefabs);
        manager.cardRigPrefab = Kit.CardRigPrefab(prefabs);
        manager.gridContent = Kit.Node("Grid", manager.transform).transform;
        Transform filters = Kit.Node("Filters", manager.transform).transform;
        // These toggles get no change listener, and isOn is left as created; DeckManagerScene
        // turns its five toggles on.
        manager.picoToggle = Kit.Toggle("PicoToggle", filters);
        manager.agentToggle = Kit.Toggle("AgentToggle", filters);
        manager.gearToggle = Kit.Toggle("GearToggle", filters);
        manager.domainToggle = Kit.Toggle("DomainToggle", filters);
        manager.fluxToggle = Kit.Toggle("FluxToggle", filters);
        manager.sortDropdown = SortDropdown(filters);
        manager.backgroundFuzz = Kit.Node("BackgroundFuzz", manager.transform);
        Kit.Button("BackButton", manager.transform, "BACK", manager.OnClick_Back);
    }

    public static TMP_Dropdown SortDropdown(Transform parent)
    {
        TMP_Dropdown sort = Kit.Add<TMP_Dropdown>("SortDropdown", parent);
        // The option order fixes each dropdown index: 0 is Number and 4 is Stage. DeckManagerScene
        // reuses this builder, so both scenes share those indices.
        foreach (string option in new[] { "Number", "Type", "Name", "Integrity", "Stage" }) sort.options.Add(new TMP_Dropdown.OptionData(option));
        return sort;
    }
}
