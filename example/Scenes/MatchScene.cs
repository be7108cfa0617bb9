// Builder of the Match scene (filled by the match work).
public static class MatchScene
{
    public static void Build()
    {
        Kit.Canvas();
    }
}
