/*
 * Loads the card catalogue once from the server into a persistent singleton. The JSON array is
 * parsed with Newtonsoft into CardData records, then indexed by id in a dictionary that
 * GetCardById reads. isLoaded becomes true only after a successful fetch and indexing. On a failed
 * request the collections stay empty and the flag stays false. LogicStep holds one step of a
 * card's scripted effect, with amount, condition and parameters kept as raw JSON.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json;
using UnityEngine.Networking;

[System.Serializable]
public class LogicStep
{
    public string action;
    public string target;
    public string source;
    /// <summary>
    /// As a JToken, amount can hold a number, a string or any other JSON value; the code that reads
    /// it decides how to interpret it.
    /// </summary>
    public Newtonsoft.Json.Linq.JToken amount;
    public Newtonsoft.Json.Linq.JObject condition;
    public Newtonsoft.Json.Linq.JObject parameters;
    public string trigger;
}

[System.Serializable]
public class CardData
{
    public string id;
    public string type;
    public string name;
    public string rarity;
    public string setCode;
    public int cardNumber;
    public int setTotal;
    public string flavor;
    public string element;
    public string stage;
    public string upgradesFrom;

    public int integrity;
    public int recall;
    public string vuln;
    /// <summary>
    /// vulnValue is a float while resistValue is an int, so only the vulnerability can hold a
    /// fractional value.
    /// </summary>
    public float vulnValue;
    public string resist;
    public int resistValue;

    public string s1Name;
    public int s1Damage;
    public string s1Effect;
    public List<LogicStep> s1Logic;
    /// <summary>
    /// Each strike's cost is split by element, with one count per field.
    /// </summary>
    public int s1CostPyro;
    public int s1CostTerra;
    public int s1CostVolt;
    public int s1CostBio;
    public int s1CostHydro;
    public int s1CostAether;
    public int s1CostNull;

    public string s2Name;
    public int s2Damage;
    public string s2Effect;
    public List<LogicStep> s2Logic;
    public int s2CostPyro;
    public int s2CostTerra;
    public int s2CostVolt;
    public int s2CostBio;
    public int s2CostHydro;
    public int s2CostAether;
    public int s2CostNull;

    public string abilityName;
    public string abilityType;
    public string abilityCost;
    public string abilityEffect;
    public List<LogicStep> abilityLogic;

    // --- COMMAND FIELDS ---
    public string subtype;
    public string effect; // Reuses standard 'effect' text from the base JSON
    public List<LogicStep> commandLogic;
}

public class CardDatabase : MonoBehaviour
{
    public static CardDatabase Instance;
    /// <summary>
    /// Set only in LoadDatabaseFromAPI, after the dictionary is filled, so lookups made earlier
    /// find nothing.
    /// </summary>
    public bool isLoaded = false;

    public List<CardData> allCards = new List<CardData>();

    // A dictionary to make lookups lightning fast.
    public Dictionary<string, CardData> cardLookup = new Dictionary<string, CardData>();

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else
        {
            Destroy(gameObject);
            // Returning here keeps a duplicate that is being destroyed from starting a second
            // download.
            return;
        }

        // Fetch the card database over HTTP
        StartCoroutine(LoadDatabaseFromAPI());
    }

    private IEnumerator LoadDatabaseFromAPI()
    {
        // 1. Define the live API endpoint
        string url = @"https://api.cardgame.example/api/get-all-cards";

        Debug.Log("Fetching card database from live server...");

        using (UnityWebRequest www = UnityWebRequest.Get(url))
        {
            yield return www.SendWebRequest();

            if (www.result == UnityWebRequest.Result.Success)
            {
                string jsonText = www.downloadHandler.text;

                // 2. Parse the JSON string using Newtonsoft
                allCards = JsonConvert.DeserializeObject<List<CardData>>(jsonText);

                // 3. Populate the Dictionary for fast lookups
                cardLookup.Clear();
                // Null entries are skipped, and the first card wins on a duplicate id. Later cards
                // with that id stay in allCards but can't be found by id.
                foreach (var card in allCards)
                {
                    if (card != null && !cardLookup.ContainsKey(card.id))
                    {
                        cardLookup.Add(card.id, card);
                    }
                }

                isLoaded = true;
                Debug.Log($"<color=#34D399>Spark Enigma Live Database Loaded! Fetched {allCards.Count} cards from server.</color>");
            }
            else
            {
                Debug.LogError("Failed to load database from API: " + www.error);
            }
        }
    }

    // A lightning-fast getter instead of looping through a list
    public CardData GetCardById(string id)
    {
        // Returns null for any id not in the dictionary, including every lookup made before
        // loading finishes.
        if (cardLookup.TryGetValue(id, out CardData card))
        {
            return card;
        }

        return null;
    }
}
