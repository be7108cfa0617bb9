/*
 * A serializable starter deck holding its name and a count per card key.
 */
using System.Collections.Generic;

[System.Serializable]
public class StarterDeckData
{
    public string name;
    public Dictionary<string, int> cards;
}
