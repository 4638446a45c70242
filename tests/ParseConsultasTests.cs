/*
 * Drives ParseConsultas through the engine, the in-memory Parse cloud and PlayerPrefs, and checks
 * what lands in each. The constructor resets all shared static state. Each test builds a scene
 * with Program.LoadScene or Program.Run, then signs a user up or seeds a UserData row with the
 * helpers. It feeds values through Report and fires a trigger with Trigger. Results are read back
 * from PlayerPrefs, the single stored row, the UI labels and the messages GameReceiver collected.
 */
using System;
using System.IO;
using System.Linq;
using Parse;
using UnityEngine;
using Xunit;

// The engine's scene and PlayerPrefs are static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ParseConsultasTests
{
    /// <summary>
    /// Offline is cleared before LogOutAsync because an offline cloud faults the logout, which
    /// would leave the previous test's user signed in.
    /// </summary>
    public ParseConsultasTests()
    {
        ParseCloud.Offline = false;
        ParseUser.LogOutAsync();
        ParseCloud.Rows.Clear();
        PlayerPrefs.DeleteAll();
        GameReceiver.Messages.Clear();
    }

    /// <summary>
    /// SignUpAsync completes before returning here, so ObjectId and CurrentUser are already set.
    /// </summary>
    static ParseUser SignUp()
    {
        ParseUser user = new ParseUser();
        user.SignUpAsync();
        return user;
    }

    static void SaveRow(string playerId)
    {
        ParseObject row = new ParseObject("UserData");
        // Values follow UserDataKeys. As the splash test checks, truck value -1 reads back as not
        // bought, while 1234f and 0 read back as bought with that km. House value 1 reads back as
        // owned, and -1 leaves no key.
        object[] values = { playerId, "Ana", 900, 12, "LIC-1", 1234f, -1, 0, 1, -1 };
        for (int i = 0; i < Program.UserDataKeys.Length; i++)
        {
            row[Program.UserDataKeys[i]] = values[i];
        }
        row.SaveAsync();
    }

    /// <summary>
    /// Single fails unless exactly one UserData row exists, so tests that save twice also prove no
    /// duplicate row was added.
    /// </summary>
    static object[] SavedRow()
    {
        ParseObject row = ParseObject.GetQuery("UserData").FindAsync().Result.Single();
        return Program.UserDataKeys.Select(key => row[key]).ToArray();
    }

    static string Text(string name)
    {
        return GameObject.Find(name).GetComponent<UILabel>().text;
    }

    /// <summary>
    /// Feeds the values the game would report, then runs five frames so the truck and house count
    /// coroutines can finish.
    /// </summary>
    static void Report(ParseConsultas consultas, string license)
    {
        consultas.SecureTruckQty();
        consultas.MoneyListener(1500);
        consultas.PointsListener(40);
        consultas.StartCoroutine(consultas.TruckQtyListener(3));
        consultas.StartCoroutine(consultas.HouseQtyListener(2));
        consultas.LicenseListener(license);
        Engine.RunFrames(5);
    }

    /// <summary>
    /// The coroutine is started before the trigger is set; twenty frames, one second of game time,
    /// are given for it to act on the trigger.
    /// </summary>
    static void Trigger(ParseConsultas consultas, string trigger)
    {
        consultas.StartCoroutine(consultas.CheckForTrigger());
        consultas.trigger = trigger;
        Engine.RunFrames(20);
    }

    [Fact]
    public void CloudWorkRunsOnlyWhenParseOnIsCalledBetweenAwakeAndStart()
    {
        // LoadScene alone runs Awake but never ParseOn; sending Awake again after setting parseOn
        // shows Awake clears it, and no cloud work follows.
        ParseConsultas consultas = Program.LoadScene("SplashScreen");
        consultas.parseOn = true;
        consultas.SendMessage("Awake");
        Assert.False(consultas.parseOn);
        Engine.RunFrames(20);
        Assert.False(PlayerPrefs.HasKey("ManualTruckQty"));

        // Run calls ParseOn before Start, and only then is ManualTruckQty written, with the manual
        // count 3.
        Program.Run("SplashScreen");
        Assert.Equal(3, PlayerPrefs.GetInt("ManualTruckQty"));
    }

    [Fact]
    public void SplashDownloadsTheRowUnlessASaveIsPending()
    {
        SaveRow(SignUp().ObjectId);
        // With a save pending, nothing from the row reaches PlayerPrefs.
        PlayerPrefs.SetInt("ParseSavePendiente", 1);
        Program.Run("SplashScreen");
        Assert.False(PlayerPrefs.HasKey("money"));
        Assert.False(PlayerPrefs.HasKey("ParseGetPendiente"));

        PlayerPrefs.DeleteKey("ParseSavePendiente");
        // The preset health of 80 for truck2 survives the download and no fuel2 is written, while
        // truck0 gets health 50, fuel between 500 and 599 and the home spawn point.
        PlayerPrefs.SetInt("health2", 80);
        Program.Run("SplashScreen");
        Assert.Equal(900, PlayerPrefs.GetInt("money"));
        Assert.Equal(12, PlayerPrefs.GetInt("points"));
        Assert.Equal("LIC-1", PlayerPrefs.GetString("license"));
        Assert.Equal("Ana", PlayerPrefs.GetString("PlayerName"));
        Assert.Equal(1, PlayerPrefs.GetInt("truck0buyed"));
        Assert.Equal(1234f, PlayerPrefs.GetFloat("truck0km"));
        Assert.Equal(50, PlayerPrefs.GetInt("health0"));
        Assert.InRange(PlayerPrefs.GetFloat("fuel0"), 500f, 599f);
        Assert.Equal("home", PlayerPrefs.GetString("SpawnPointTruck0"));
        Assert.Equal(-1, PlayerPrefs.GetInt("truck1buyed"));
        Assert.Equal(1, PlayerPrefs.GetInt("truck2buyed"));
        Assert.Equal(80, PlayerPrefs.GetInt("health2"));
        Assert.False(PlayerPrefs.HasKey("fuel2"));
        Assert.Equal(1, PlayerPrefs.GetInt("house0"));
        Assert.False(PlayerPrefs.HasKey("house1"));
        Assert.False(PlayerPrefs.HasKey("ParseGetPendiente"));
        Assert.False(GameObject.Find("WifiSprite").GetComponent<UISprite>().enabled);
    }

    [Fact]
    public void SplashUploadsPlayerPrefsWhenThePlayerHasNoRow()
    {
        ParseUser user = SignUp();
        PlayerPrefs.SetInt("money", 300);
        PlayerPrefs.SetInt("points", 7);
        PlayerPrefs.SetString("license", "LIC-2");
        PlayerPrefs.SetString("PlayerName", "Bea");
        PlayerPrefs.SetInt("truck2buyed", 1);
        PlayerPrefs.SetFloat("truck2km", 75.5f);
        PlayerPrefs.SetInt("house1", 1);
        Program.Run("SplashScreen");
        // Truck2 holds its 75.5 km because it is bought, and house1 holds 1; the trucks not bought
        // and house0 hold -1.
        Assert.Equal(new object[] { user.ObjectId, "Bea", 300, 7, "LIC-2", -1, -1, 75.5f, -1, 1 }, SavedRow());
        Assert.False(PlayerPrefs.HasKey("ParseGetPendiente"));
    }

    [Fact]
    public void MenuStartShowsTheIdAndSendsWhatIsPending()
    {
        Program.Run("Menu");
        // With nobody signed in the label shows a dash, and the suggestion prompt is sent once.
        Assert.Equal("User Id: -", Text("LabelId"));
        Assert.Equal(new[] { "ListenerOpenParseSugestion" }, GameReceiver.Messages);

        // The ParseSugestion key suppresses the prompt, so the collected messages stay at one.
        PlayerPrefs.SetInt("ParseSugestion", 1);
        Program.Run("Menu");
        Assert.Single(GameReceiver.Messages);

        ParseUser user = SignUp();
        // With a user signed in and a save pending, the Menu scene shows that user's ObjectId and
        // sends SaveToCloud.
        PlayerPrefs.SetInt("ParseSavePendiente", 1);
        Program.Run("Menu");
        Assert.Equal("User Id: " + user.ObjectId, Text("LabelId"));
        Assert.Equal(new[] { "ListenerOpenParseSugestion", "SaveToCloud" }, GameReceiver.Messages);
    }

    [Fact]
    public void TriggerCreateSavesTheFirstRow()
    {
        ParseUser user = SignUp();
        PlayerPrefs.SetString("PlayerName", "Ana");
        PlayerPrefs.SetInt("truck1buyed", 1);
        PlayerPrefs.SetFloat("truck1km", 250f);
        PlayerPrefs.SetInt("house0", 1);
        ParseConsultas consultas = Program.Run("Menu");
        Report(consultas, "LIC-3");
        // Set so the last assertion can show that a successful create clears it.
        PlayerPrefs.SetInt("ParseSavePendiente", 1);
        Trigger(consultas, "create");
        // Report's 1500, 40 and LIC-3 reach the row; truck1 holds its 250 km, house0 holds 1, and
        // the other slots hold -1.
        Assert.Equal(new object[] { user.ObjectId, "Ana", 1500, 40, "LIC-3", -1, 250f, -1, 1, -1 }, SavedRow());
        Assert.True(PlayerPrefs.HasKey("ParseQuestion"));
        Assert.False(PlayerPrefs.HasKey("ParseSavePendiente"));
    }

    [Fact]
    public void TriggerUpdateAsksFirstThenUpdatesTheRow()
    {
        ParseUser user = SignUp();
        SaveRow(user.ObjectId);
        PlayerPrefs.SetString("PlayerName", "Ana");
        ParseConsultas consultas = Program.Run("Menu");
        Report(consultas, "LIC-4");
        // The first update only sends the question prompt and leaves the seeded money of 900.
        Trigger(consultas, "update");
        Assert.Contains("ListenerOpenParseQuestion", GameReceiver.Messages);
        Assert.Equal(900, SavedRow()[2]);

        // Once ParseQuestion is set, an unknown trigger such as later changes nothing. The next
        // update rewrites the row, with every truck and house at -1 because none is bought in
        // PlayerPrefs.
        PlayerPrefs.SetInt("ParseQuestion", 1);
        Trigger(consultas, "later");
        Assert.Equal(900, SavedRow()[2]);

        Trigger(consultas, "update");
        object[] updated = { user.ObjectId, "Ana", 1500, 40, "LIC-4", -1, -1, -1, -1, -1 };
        Assert.Equal(updated, SavedRow());

        // With the row gone, update writes a new one with the same values, and SavedRow confirms
        // there is exactly one.
        ParseCloud.Rows.Clear();
        Trigger(consultas, "update");
        Assert.Equal(updated, SavedRow());
    }

    [Fact]
    public void LicenseListenerOpensLoginForANewLicenceAndRestoresAKnownOne()
    {
        PlayerPrefs.SetString("PlayerName", "Bea");
        ParseConsultas consultas = Program.Run("Menu");
        // A licence with no row enables the login button, labels it with the stored name and asks
        // the game to open the login menu.
        consultas.LicenseListener("LIC-9");
        Engine.RunFrames(5);
        Assert.True(GameObject.Find("LoginButton").GetComponent<UIButton>().isEnabled);
        Assert.Equal("Presione Bea", Text("LoginLabel"));
        Assert.Equal(3, PlayerPrefs.GetInt("ManualTruckQty"));
        Assert.Contains("ActivateLoginMenu", GameReceiver.Messages);

        // The seeded row carries LIC-1 under playerId other, and reporting LIC-1 restores it into
        // PlayerPrefs; after the frames the ParseConsultas object can no longer be found.
        SaveRow("other");
        Report(consultas, "LIC-1");
        Engine.RunFrames(20);
        Assert.Null(GameObject.Find("ParseConsultas"));
        Assert.Equal(900, PlayerPrefs.GetInt("money"));
        Assert.Equal("LIC-1", PlayerPrefs.GetString("license"));
        Assert.Equal("Ana", PlayerPrefs.GetString("PlayerName"));
        Assert.Equal(1234f, PlayerPrefs.GetFloat("truck0km"));
        Assert.Equal(-1, PlayerPrefs.GetInt("truck1buyed"));
        Assert.Equal(1, PlayerPrefs.GetInt("truck2buyed"));
        Assert.Equal(1, PlayerPrefs.GetInt("house0"));
        Assert.Equal(1, PlayerPrefs.GetInt("ParseQuestion"));
    }

    [Fact]
    public void CountListenersNeedParseOnAndWarnOfAWrongManualCountInTheMenu()
    {
        ParseConsultas consultas = Program.LoadScene("Menu");
        // One frame runs Start without ParseOn, and the count listeners then leave both counts at
        // 0.
        Engine.RunFrames(1);
        consultas.StartCoroutine(consultas.TruckQtyListener(4));
        consultas.StartCoroutine(consultas.HouseQtyListener(4));
        Assert.Equal(0, consultas.trucksQty);
        Assert.Equal(0, consultas.housesQty);

        consultas = Program.Run("Menu");
        consultas.SecureTruckQty();
        // Output is captured because the warning goes through print; splitting it into more than
        // two parts means it appeared at least twice for the reported 4 against the manual 3.
        StringWriter output = new StringWriter();
        TextWriter console = Console.Out;
        Console.SetOut(output);
        consultas.StartCoroutine(consultas.TruckQtyListener(4));
        consultas.StartCoroutine(consultas.HouseQtyListener(2));
        Engine.RunFrames(25);
        Console.SetOut(console);
        Assert.Equal(4, consultas.trucksQty);
        Assert.Equal(2, consultas.housesQty);
        Assert.True(output.ToString().Split("manualTruckQty ES INCORRECTA").Length > 2);
        Assert.DoesNotContain("manualHouseQty", output.ToString());
    }

    [Fact]
    public void LogoutLeavesNoCurrentUser()
    {
        SignUp();
        Program.Run("Menu").LogoutFromParse();
        Assert.Null(ParseUser.CurrentUser);
    }

    [Fact]
    public void OfflineCloudLeavesTheWorkPending()
    {
        ParseUser user = SignUp();
        // Offline from the start, the splash download fails and leaves ParseGetPendiente set.
        ParseCloud.Offline = true;
        Program.Run("SplashScreen");
        Assert.True(PlayerPrefs.HasKey("ParseGetPendiente"));

        ParseConsultas consultas = Program.Run("Game");
        // Both the create trigger and a direct UpdateUserData fail offline and set
        // ParseSavePendiente.
        Trigger(consultas, "create");
        Assert.True(PlayerPrefs.HasKey("ParseSavePendiente"));

        PlayerPrefs.DeleteKey("ParseSavePendiente");
        consultas.StartCoroutine(consultas.UpdateUserData());
        Assert.True(PlayerPrefs.HasKey("ParseSavePendiente"));

        PlayerPrefs.DeleteKey("ParseSavePendiente");
        ParseCloud.Offline = false;
        SaveRow(user.ObjectId);
        consultas.StartCoroutine(consultas.TruckQtyListener(3));
        consultas.StartCoroutine(consultas.UpdateUserData());
        // Going offline after the coroutines start but before the frames run shows that a cloud
        // call reached in a later frame still fails and sets the flag.
        ParseCloud.Offline = true;
        Engine.RunFrames(5);
        Assert.True(PlayerPrefs.HasKey("ParseSavePendiente"));

        // Offline, the licence check sends no message, sets no ParseQuestion and leaves the Game
        // level loaded.
        consultas.LicenseListener("LIC-1");
        Engine.RunFrames(5);
        Assert.Empty(GameReceiver.Messages);
        Assert.False(PlayerPrefs.HasKey("ParseQuestion"));
        Assert.Equal("Game", Application.loadedLevelName);
    }
}
