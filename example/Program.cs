/*
 * Runs ParseConsultas through three scenes by hand. In the first, nobody is signed in. In the
 * second, a player signs up, reports money, points, counts and a licence, then saves with the
 * "create" trigger. In the third, a second device starts with empty PlayerPrefs, reads the saved
 * row back and logs out. LoadScene builds the objects the script looks up by name and adds the
 * script last, so its Awake runs with them in place; Run calls ParseOn before the frames that run
 * Start. The cloud rows, the signed-in user and PlayerPrefs are static, so each step sees what the
 * one before left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Parse;
using UnityEngine;

// Stands for the rest of the game on the script's object: prints each message the script sends.
public class GameReceiver : MonoBehaviour
{
    /// <summary>
    /// Static, so it gathers messages across every scene of a run; the tests clear it in their
    /// constructor.
    /// </summary>
    public static readonly List<string> Messages = new List<string>();

    void Receive(string message)
    {
        print("Message: " + message);
        Messages.Add(message);
    }

    void SaveToCloud()
    {
        Receive("SaveToCloud");
    }

    void ListenerOpenParseSugestion()
    {
        Receive("ListenerOpenParseSugestion");
    }

    void ListenerOpenParseQuestion()
    {
        Receive("ListenerOpenParseQuestion");
    }

    void ActivateLoginMenu()
    {
        Receive("ActivateLoginMenu");
    }
}

// Does the engine's part: builds the objects the script finds by name, then walks a first launch
// and a second device frame by frame.
public static class Program
{
    /// <summary>
    /// Column order of a UserData row; the tests' expected value arrays follow this same order.
    /// </summary>
    public static readonly string[] UserDataKeys = { "playerId", "name", "money", "points", "license", "truck0", "truck1", "truck2", "house0", "house1" };

    // Builds the level with the script awake and its Start pending, as the engine leaves it.
    public static ParseConsultas LoadScene(string level)
    {
        // Clears the scene first, so later Find calls see only the objects built below.
        Application.LoadLevel(level);
        new GameObject("WifiSprite").AddComponent<UISprite>();
        new GameObject("LabelId").AddComponent<UILabel>();
        UIButton loginButton = new GameObject("LoginButton").AddComponent<UIButton>();
        // Parented to the button so it can be reached through the button's transform, as
        // Transform.Find searches children only.
        new GameObject("LoginLabel").AddComponent<UILabel>().transform.SetParent(loginButton.transform);
        GameObject holder = new GameObject("ParseConsultas");
        holder.AddComponent<GameReceiver>();
        // AddComponent runs Awake at once and queues Start for the first frame, so the quantities
        // set next land after Awake but before Start.
        ParseConsultas consultas = holder.AddComponent<ParseConsultas>();
        consultas.manualTruckQty = 3;
        consultas.manualHouseQty = 2;
        return consultas;
    }

    public static ParseConsultas Run(string level)
    {
        Console.WriteLine("-- " + level);
        ParseConsultas consultas = LoadScene(level);
        // Called after Awake and before any frame has run Start, which is the window the tests
        // show ParseOn needs for cloud work to happen.
        consultas.ParseOn();
        // Twenty frames of 0.05 s each advance game time by one second.
        Engine.RunFrames(20);
        return consultas;
    }

    public static void Main()
    {
        Console.WriteLine("1. First launch, nobody signed in");
        Run("SplashScreen");
        Console.WriteLine("ManualTruckQty = " + PlayerPrefs.GetInt("ManualTruckQty") + ", ManualHouseQty = " + PlayerPrefs.GetInt("ManualHouseQty"));
        ParseConsultas menu = Run("Menu");
        Console.WriteLine(GameObject.Find("LabelId").GetComponent<UILabel>().text);

        Console.WriteLine("2. A player signs up, with a bought truck and a house");
        new ParseUser().SignUpAsync();
        PlayerPrefs.SetString("PlayerName", "Ana");
        PlayerPrefs.SetInt("truck1buyed", 1);
        PlayerPrefs.SetFloat("truck1km", 250f);
        PlayerPrefs.SetInt("house0", 1);
        menu.MoneyListener(1500);
        menu.PointsListener(40);
        menu.StartCoroutine(menu.TruckQtyListener(3));
        menu.StartCoroutine(menu.HouseQtyListener(2));
        menu.LicenseListener("LIC-0001");
        Engine.RunFrames(5);
        Console.WriteLine(GameObject.Find("LoginLabel").GetComponent<UILabel>().text);
        menu.StartCoroutine(menu.CheckForTrigger());
        menu.trigger = "create";
        Engine.RunFrames(20);
        ParseObject row = ParseObject.GetQuery("UserData").FindAsync().Result.Single();
        foreach (string key in UserDataKeys)
        {
            Console.WriteLine("UserData " + key + " = " + row[key]);
        }

        Console.WriteLine("3. The same player on a second device");
        // Wiping only PlayerPrefs keeps the cloud rows and the signed-in user, as on a fresh
        // device with the same account.
        PlayerPrefs.DeleteAll();
        ParseConsultas splash = Run("SplashScreen");
        Console.WriteLine("money = " + PlayerPrefs.GetInt("money") + ", points = " + PlayerPrefs.GetInt("points") + ", license = " + PlayerPrefs.GetString("license") + ", PlayerName = " + PlayerPrefs.GetString("PlayerName"));
        for (int t = 0; t < splash.manualTruckQty; t++)
        {
            Console.WriteLine("truck" + t + ": buyed = " + PlayerPrefs.GetInt("truck" + t + "buyed") + ", km = " + PlayerPrefs.GetFloat("truck" + t + "km") + ", health = " + PlayerPrefs.GetInt("health" + t) + ", fuel = " + PlayerPrefs.GetFloat("fuel" + t) + ", spawn = " + PlayerPrefs.GetString("SpawnPointTruck" + t));
        }
        for (int h = 0; h < splash.manualHouseQty; h++)
        {
            Console.WriteLine("house" + h + " = " + PlayerPrefs.GetInt("house" + h));
        }

        Console.WriteLine("4. Logout");
        splash.LogoutFromParse();
        Console.WriteLine("Signed in: " + (ParseUser.CurrentUser != null));
    }
}
