// Builder of the DeckManager scene (filled by the deck manager work).
public static class DeckManagerScene
{
    public static void Build()
    {
        Kit.Canvas();
    }
}
