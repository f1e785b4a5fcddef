/*
 * Keeps achievement unlock flags in memory, keyed by AcroToUpper of each id, and mirrors them to
 * PlayerPrefs as 1 or 0 under the prefix AchievementUnlocked. The handlers are registered with
 * ExternalInterface on Awake; _LoadFromStorage must run before the others, since until then the
 * dictionary is empty and every id reads as absent and locked. Unlock and ClearAll each write
 * every flag back at once.
 */
using System.Collections.Generic;
using LORMETRO;

public class UnityAchievements : UnityEngine.MonoBehaviour
{
    private bool isLoaded = false;
    private Dictionary<string, bool> achievements = new Dictionary<string, bool>();
    private void Awake()
    {
        _InitExternalInterface();
    }

    /// <summary>
    /// Register delegates
    /// </summary>
    private void _InitExternalInterface()
    {
        ExternalInterface.RegisterSaveToStorage(_SaveToStorage);
        ExternalInterface.RegisterLoadFromStorage(_LoadFromStorage);
        ExternalInterface.RegisterGetIDs(_GetIDs);
        ExternalInterface.RegisterContains(_Contains);
        ExternalInterface.RegisterUnlock(_Unlock);
        ExternalInterface.RegisterIsUnlocked(_IsUnlocked);
        ExternalInterface.RegisterClearAll(_ClearAll);
    }

    private void _SaveToStorage()
    {
        foreach (var kvp in achievements)
        {
            UnityEngine.PlayerPrefs.SetInt("AchievementUnlocked" + kvp.Key.AcroToUpper(), kvp.Value ? 1 : 0);
        }
    }

    private void _LoadFromStorage(List<string> ids)
    {  
        //Only loads once
        if (!isLoaded)
        {
            // Only the first call fills the dictionary; a repeated key makes Dictionary.Add throw
            // and leaves isLoaded false.
            foreach (var id in ids)
            {
                string upperID = id.AcroToUpper();
                int saveValue = UnityEngine.PlayerPrefs.GetInt("AchievementUnlocked" + upperID, 0);

                achievements.Add(upperID, (saveValue == 1) ? true : false);
            }

            isLoaded = true;
        }
    }

    private List<string> _GetIDs()
    {
        List<string> toReturn = new List<string>();

        foreach (var key in achievements.Keys)
        {
            toReturn.Add(key.AcroToUpper());
        }

        return toReturn;
    }

    private bool _Contains(string id)
    {
        return achievements.ContainsKey(id.AcroToUpper());
    }

    private void _Unlock(string id)
    {
        // Unknown ids are ignored, but all flags are saved anyway.
        if (_Contains(id))
        {
            achievements[id.AcroToUpper()] = true;
        }

        _SaveToStorage();
    }

    private bool _IsUnlocked(string id)
    {
        if (_Contains(id))
        {
            return achievements[id.AcroToUpper()];
        }
        else
            return false;
    }

    private void _ClearAll()
    {
        // Keys are copied first because assigning entries while enumerating the dictionary's own
        // Keys invalidates the enumerator.
        foreach (var key in new List<string>(achievements.Keys))
        {
            achievements[key] = false;
        }

        _SaveToStorage();
    }
}
