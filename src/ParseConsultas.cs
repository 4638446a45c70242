/*
 * Keeps the player's progress (name, money, points, license, per-truck km and per-house ownership)
 * in step between Unity PlayerPrefs and a "UserData" table in Parse. Start acts only if ParseOn
 * ran after Awake cleared the flag, and then picks by scene and login state whether to pull the
 * row into PlayerPrefs, resend a pending save, or ask the player to log in. Writes go through
 * CheckForTrigger, which starts either the first save or an update of the row, or through a
 * license lookup that restores an earlier player's data and reloads Menu. Each Parse call is a
 * Task polled once per frame inside a coroutine while wifiSprite is shown, and a failed write sets
 * "ParseSavePendiente" so the next Menu load sends it again. The listeners must set the counts and
 * the *ToSave fields before any save or restore loop runs.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Parse;

public class ParseConsultas : MonoBehaviour
{
    /// <summary>
    /// Cleared in Awake, so Start does nothing unless ParseOn is called after Awake and before
    /// Start.
    /// </summary>
    public bool parseOn = false;
    /// <summary>
    /// Shown only while a Parse query or save Task is running, as a network-activity indicator.
    /// </summary>
    UISprite wifiSprite;
    public string nameToSave;
    public int moneyToSave;
    public int pointsToSave;
    /// <summary>
    /// Counts received from TruckQtyListener and HouseQtyListener; the save loops and the
    /// license-based restore iterate up to these counts.
    /// </summary>
    public int trucksQty;
    public int housesQty;
    /// <summary>
    /// Counts set on the component and stored in PlayerPrefs by SecureTruckQty; GetUserData
    /// iterates up to these counts instead of trucksQty and housesQty.
    /// </summary>
    public int manualTruckQty;
    public int manualHouseQty;
    public string licenseToSave;
    /// <summary>
    /// Polled by CheckForTrigger: "create" starts the first save, "update" starts an update, and
    /// any other value ends the wait with no action.
    /// </summary>
    public string trigger;

    /// <summary>
    /// Values read from the Parse row, kept here so GetUserDataQuestion can write them into
    /// PlayerPrefs later.
    /// </summary>
    public string nameInParse;
    public int moneyInParse;
    public int pointsInParse;
    public string licenseInParse;
    /// <summary>
    /// Indexed by truck or house number; a truck value of 0 or more is its km, and -1 means not
    /// owned.
    /// </summary>
    public int[] trucksInParse;
    public int[] housesInParse;

    void Awake()
    {
        parseOn = false;
    }

	// Use this for initialization
	void Start () {

        wifiSprite = GameObject.Find("WifiSprite").GetComponent<UISprite>();
        
        if (parseOn == true)
        {
            // SetId only writes the label in the Menu scene.
            SetId();
            // The arrays are sized before GetUserData fills them, because in this scene the
            // listeners may not have sized them yet.
            if (Application.loadedLevelName == "SplashScreen")
            {
                trucksInParse = new int[manualTruckQty];
                housesInParse = new int[manualHouseQty];
                SecureTruckQty();
            }

            if (ParseUser.CurrentUser != null)
            {
                if (Application.loadedLevelName == "SplashScreen")
                {
                    // The cloud row is pulled only when no local save is waiting, so it cannot
                    // overwrite progress that has not been sent yet.
                    if (!PlayerPrefs.HasKey("ParseSavePendiente"))
                    {
                        PlayerPrefs.SetInt("ParseGetPendiente", 1);
                        PlayerPrefs.Save();
                        StartCoroutine("GetUserData");
                    }
                }
                else if (Application.loadedLevelName == "Menu")
                {
                    // A pending flag left by a failed save makes the Menu send the data again
                    // through SaveToCloud on this GameObject.
                    if (PlayerPrefs.HasKey("ParseSavePendiente"))
                    {
                        print("Hay datos pendientes de Salvar en Parse");
                        SendMessage("SaveToCloud");
                    }
                }

            }
            else if (Application.loadedLevelName == "Menu")
            {
                // A player with no Parse login sees the suggestion prompt until "ParseSugestion"
                // has been stored.
                if (!PlayerPrefs.HasKey("ParseSugestion"))
                {
                    SendMessage("ListenerOpenParseSugestion");
                }

            }
        }
	}

    public void ParseOn()
    {
        parseOn = true;
    }

    //Chequea la tabla de datos del usuario en Parse y actualiza las variables en memoria persistente.
    public IEnumerator GetUserData()
    {
        // Copies the current user's row into PlayerPrefs, or, if no row exists yet, creates one
        // from PlayerPrefs; the Task is polled each frame until it finishes.
        print("Get User Data");
        var query = ParseObject.GetQuery("UserData")
          .WhereEqualTo("playerId", ParseUser.CurrentUser.ObjectId);

        Task<IEnumerable<ParseObject>> workToDo = query.FindAsync();
        
        wifiSprite.enabled = true;

        while (!workToDo.IsCompleted) yield return null;

        wifiSprite.enabled = false;

        if (workToDo.IsFaulted || workToDo.IsCanceled)
        {
            print("Error, no se pudo hacer la consulta en Parse");
            yield break;
        }

        // Only the first row found is read, even if the query returns more than one.
        if (workToDo.Result.Count() > 0)
        {
            int t = 0;
            int h = 0;
            print("Este usuario ya tiene datos en las nuevas Tablas de Parse");

            IEnumerator<ParseObject> enumerator = workToDo.Result.GetEnumerator();
            enumerator.MoveNext();
            ParseObject user = enumerator.Current;
            PlayerPrefs.SetInt("money", user.Get<int>("money"));
            PlayerPrefs.SetInt("points", user.Get<int>("points"));
            PlayerPrefs.SetString("license", user.Get<string>("license"));
            PlayerPrefs.SetString("PlayerName", user.Get<string>("name"));
            nameInParse = user.Get<string>("name");
            moneyInParse = user.Get<int>("money");
            pointsInParse = user.Get<int>("points");
            licenseInParse = user.Get<string>("license");

            // Iterates up to manualTruckQty, so trucksInParse must have at least that many slots,
            // as Start ensures in the SplashScreen scene.
            while (t < manualTruckQty)
            {
                trucksInParse[t] = user.Get<int>("truck" + t);
                // A truck with value 1500 becomes truck0buyed=1 and truck0km=1500; a value of -1
                // marks the truck as not owned and deletes its km, health, fuel and spawn keys.
                if (trucksInParse[t] >= 0)
                {
                    PlayerPrefs.SetInt("truck" + t + "buyed", 1);
                    PlayerPrefs.SetFloat("truck" + t + "km", user.Get<int>("truck" + t));
                    if (!PlayerPrefs.HasKey("health" + t))
                    {
                        PlayerPrefs.SetInt("health" + t, 50);
                        // The int overload of Random.Range excludes its upper bound, so the
                        // starting fuel is a whole number from 500 to 599, stored as a float.
                        PlayerPrefs.SetFloat("fuel" + t, UnityEngine.Random.Range(500, 600));
                        PlayerPrefs.SetString("SpawnPointTruck" + t, "home");
                    }
                }
                else
                {
                    PlayerPrefs.SetInt("truck" + t + "buyed", -1);
                    PlayerPrefs.DeleteKey("truck" + t + "km");
                    if (PlayerPrefs.HasKey("health" + t))
                    {
                        PlayerPrefs.DeleteKey("health" + t);
                        PlayerPrefs.DeleteKey("fuel" + t);
                        PlayerPrefs.DeleteKey("SpawnPointTruck" + t);
                    }
                }
                t++;
                // Each truck or house takes one frame because of WaitForEndOfFrame.
                yield return new WaitForEndOfFrame();
            }

            while (h < manualHouseQty)
            {
                housesInParse[h] = user.Get<int>("house" + h);
                // Only a value of 1 is written, so a house marked -1 in Parse leaves any existing
                // local "house" key unchanged.
                if (housesInParse[h] == 1)
                {
                    PlayerPrefs.SetInt("house" + h, 1);
                }
                h++;
                yield return new WaitForEndOfFrame();
            }

            PlayerPrefs.DeleteKey("ParseGetPendiente");
            PlayerPrefs.Save();
        }
        else
        {
            int t = 0;
            int h = 0;
            print("Este es un usuario antiguo con Parse q aun no tiene datos en las nuevas Tablas");

            // Builds the first row for this user from PlayerPrefs; unowned trucks and houses are
            // stored as -1.
            ParseObject userData = new ParseObject("UserData");
            userData["playerId"] = ParseUser.CurrentUser.ObjectId;
            userData["money"] = PlayerPrefs.GetInt("money");
            userData["points"] = PlayerPrefs.GetInt("points");
            userData["license"] = PlayerPrefs.GetString("license");
            userData["name"] = PlayerPrefs.GetString("PlayerName");

            while (t < manualTruckQty)
            {
                if (PlayerPrefs.GetInt("truck" + t + "buyed") == 1)
                {
                    userData["truck" + t] = PlayerPrefs.GetFloat("truck" + t + "km");
                }
                else
                {
                    userData["truck" + t] = -1;
                }
                t++;
                yield return new WaitForEndOfFrame();
            }

            while (h < manualHouseQty)
            {
                if (PlayerPrefs.GetInt("house" + h) == 1)
                {
                    userData["house" + h] = 1;
                }
                else
                {
                    userData["house" + h] = -1;
                }
                h++;
                yield return new WaitForEndOfFrame();
            }

            Task saveToParse = userData.SaveAsync();
            wifiSprite.enabled = true;

            while (!saveToParse.IsCompleted) yield return null;

            wifiSprite.enabled = false;

            // Both outcomes clear "ParseGetPendiente"; a failed save here does not set the
            // pending-save flag.
            if (saveToParse.IsFaulted || saveToParse.IsCanceled)
            {
                print("Error, no se pudo salvar en Parse");
                PlayerPrefs.DeleteKey("ParseGetPendiente");
                PlayerPrefs.Save();
            }
            else
            {
                print("Se han salvado los datos en Parse");
                PlayerPrefs.DeleteKey("ParseGetPendiente");
                PlayerPrefs.Save();
            }
        }

    }

    //Espera que la variable Trigger se modifique y luego ejecuta el método que corresponda:
    public IEnumerator CheckForTrigger()
    {
        // Resets the trigger, then checks it every 0.1 s until another component changes it.
        trigger = "waiting";

        while (trigger == "waiting")
            yield return new WaitForSeconds(0.1f);

        if (trigger == "create")
        {
            StartCoroutine("ParseFirstUserDataSave");
        }
        else if (trigger == "update")
        {
            // "ParseQuestion" is set only after a successful save or restore, so without it an
            // update opens the question dialog in Menu instead.
            if (PlayerPrefs.HasKey("ParseQuestion"))
            {
                StartCoroutine("UpdateUserData");
            }
            else
            {
                if (Application.loadedLevelName == "Menu")
                {
                    SendMessage("ListenerOpenParseQuestion");
                }
            }
        }
    }

    //Salvar en Parse por primera vez desde el evento Login
    public IEnumerator ParseFirstUserDataSave()
    {

        // Unlike GetUserData, the name comes from PlayerPrefs, while money, points and license
        // come from the listener fields.
        ParseObject userData = new ParseObject("UserData");
        userData["playerId"] = ParseUser.CurrentUser.ObjectId;
        userData["name"] = PlayerPrefs.GetString("PlayerName");
        userData["money"] = moneyToSave;
        userData["points"] = pointsToSave;
        userData["license"] = licenseToSave;

        int t = 0;
        // Iterates up to trucksQty, so TruckQtyListener and HouseQtyListener must have run first
        // or nothing is written for trucks and houses.
        while (t < trucksQty)
        {
            if (PlayerPrefs.GetInt("truck" + t + "buyed") == 1)
            {
                userData["truck" + t] = PlayerPrefs.GetFloat("truck" + t + "km");
            }
            else
            {
                userData["truck" + t] = -1;
            }
            t++;
            yield return new WaitForEndOfFrame();
        }
        
        int h = 0;
        while (h < housesQty)
        {
            if (PlayerPrefs.GetInt("house" + h) == 1)
            {
                userData["house" + h] = 1;
            }
            else
            {
                userData["house" + h] = -1;
            }
            h++;
            yield return new WaitForEndOfFrame();
        }

    // A failure sets "ParseSavePendiente" so Start in Menu resends; a success sets
    // "ParseQuestion", which lets later triggers update this row.
    Task saveToParse = userData.SaveAsync();
    wifiSprite.enabled = true;

    while (!saveToParse.IsCompleted) yield return null;

      wifiSprite.enabled = false;

      if (saveToParse.IsFaulted || saveToParse.IsCanceled)
      {
          PlayerPrefs.SetInt("ParseSavePendiente", 1);
          PlayerPrefs.Save();
          print("Error, no se pudo salvar en Parse");
      }

      else
      {
          print("Se han salvado los datos en Parse");
          PlayerPrefs.SetInt("ParseQuestion", 1);
          PlayerPrefs.DeleteKey("ParseSavePendiente");
          PlayerPrefs.Save();
      }

    }

    //Salvar en Parse desde el evento Login
    public IEnumerator UpdateUserData()
    {

        // Finds the user's existing row by playerId, then overwrites every field with the current
        // values.
        Task<IEnumerable<ParseObject>> workToDo = ParseObject.GetQuery("UserData")
        .WhereEqualTo("playerId", ParseUser.CurrentUser.ObjectId)
        .FindAsync();

        wifiSprite.enabled = true;

        while (!workToDo.IsCompleted) yield return null;

    	wifiSprite.enabled = false;

    	if (workToDo.IsFaulted || workToDo.IsCanceled)
        {
            PlayerPrefs.SetInt("ParseSavePendiente", 1);
            PlayerPrefs.Save();
            print("Error, no se pudo hacer la consulta en Parse");
            yield break;
        }

        IEnumerable<ParseObject> userData = workToDo.Result;

        // The first row found is updated; with no row, as after a failed first save, Current is
        // null and a new row is made.
        var enumerator = userData.GetEnumerator();
        enumerator.MoveNext();
        var user = enumerator.Current;
        if (user == null)
        {
            user = new ParseObject("UserData");
            user["playerId"] = ParseUser.CurrentUser.ObjectId;
        }

        // Fills the same fields with the same -1 convention as ParseFirstUserDataSave, so a new
        // row and an updated row have the same shape.
        user["name"] = PlayerPrefs.GetString("PlayerName");
        user["money"] = moneyToSave;
        user["points"] = pointsToSave;
        user["license"] = licenseToSave;

        int t = 0;
        while (t < trucksQty)
        {
            if (PlayerPrefs.GetInt("truck" + t + "buyed") == 1)
            {
                user["truck" + t] = PlayerPrefs.GetFloat("truck" + t + "km");
            }
            else
            {
                user["truck" + t] = -1;
            }
            t++;
            yield return new WaitForEndOfFrame();
        }

        int h = 0;
        while (h < housesQty)
        {
            if (PlayerPrefs.GetInt("house" + h) == 1)
            {
                user["house" + h] = 1;
            }
            else
            {
                user["house" + h] = -1;
            }
            h++;
            yield return new WaitForEndOfFrame();
        }

        Task saveUser = user.SaveAsync();
        wifiSprite.enabled = true;

        while (!saveUser.IsCompleted) yield return null;

        wifiSprite.enabled = false;

        // Same flag handling as the first save: a failure marks the save as pending, and a success
        // marks the question as answered.
        if (saveUser.IsFaulted || saveUser.IsCanceled)
        {
        	PlayerPrefs.SetInt("ParseSavePendiente", 1);
            PlayerPrefs.Save();
            print("Error, no se pudo salvar en Parse");
        }
        else
        {
        	print("Se han salvado los datos en Parse");
        	PlayerPrefs.SetInt("ParseQuestion", 1);
        	PlayerPrefs.DeleteKey("ParseSavePendiente");
        	PlayerPrefs.Save();
        }
    }

    //Actualiza las variables de salvataje en Memoria:
    public void MoneyListener(int money)
    {
        // These receivers only store values; nothing is sent until a save coroutine runs.
        moneyToSave = money;
    }

    public void PointsListener(int points)
    {
        pointsToSave = points;
    }

    public void LicenseListener(string license)
    {
        licenseToSave = license;
        // Setting the license also starts a lookup for an existing row with that license.
        StartCoroutine("CheckIfUserExist");
    }

    //Obtiene la Quantity de los Trucks:
    public IEnumerator TruckQtyListener(int truckQty) {
        // Sizes trucksInParse to the reported count, which the license-based restore relies on.
        if (parseOn == true)
        {
            trucksQty = truckQty;
            trucksInParse = new int [trucksQty];
            manualTruckQty = PlayerPrefs.GetInt("ManualTruckQty");
            // When the stored manual count differs from the reported one in Menu, this coroutine
            // never ends and prints a warning every half second.
            if (manualTruckQty != trucksQty && Application.loadedLevelName == "Menu")
            {
                bool warning = true;
                while (warning == true)
                {
                    print("LA VARIABLE manualTruckQty ES INCORRECTA, CORREGIR!!!");
                    yield return new WaitForSeconds(0.5f);
                }
            }
        }
    }

    //Obtiene la Quantity de las Houses:
    public IEnumerator HouseQtyListener(int houseQty)
    {
        if (parseOn == true)
        {
            housesQty = houseQty;
            // Same check as TruckQtyListener, applied to the house count.
            housesInParse = new int[housesQty];
            manualHouseQty = PlayerPrefs.GetInt("ManualHouseQty");
            if (manualHouseQty != housesQty && Application.loadedLevelName == "Menu")
            {

                bool warning = true;
                while (warning == true)
                {
                    print("LA VARIABLE manualHouseQty ES INCORRECTA, CORREGIR!!!");
                    yield return new WaitForSeconds(0.5f);
                }

            }
        }
    }

    //Chequea si el License existe en Parse
    public IEnumerator CheckIfUserExist()
    {
        // Looks up rows by license rather than by playerId, so data saved under another Parse user
        // can be found.
        Task<IEnumerable<ParseObject>> workToDo = ParseObject.GetQuery("UserData")
        .WhereEqualTo("license", licenseToSave)
        .FindAsync();

        wifiSprite.enabled = true;

        while (!workToDo.IsCompleted) yield return null;

        wifiSprite.enabled = false;

        if (workToDo.IsFaulted || workToDo.IsCanceled)
        {
            print("Error, no se pudo realizar la consulta en Parse");
            yield break;
        }

        IEnumerable<ParseObject> userData = workToDo.Result;

        IEnumerator<ParseObject> enumerator = userData.GetEnumerator();
        enumerator.MoveNext();
        
        // With no match, MoveNext returns false and Current stays null, which selects the login
        // branch.
        if (enumerator.Current != null)
        {
           // The restore copies the *InParse fields, so they are filled here from the row found.
           ParseObject user = enumerator.Current;
           nameInParse = user.Get<string>("name");
           moneyInParse = user.Get<int>("money");
           pointsInParse = user.Get<int>("points");
           licenseInParse = user.Get<string>("license");
           // trucksInParse and housesInParse must already hold trucksQty and housesQty slots, as
           // set by the listeners.
           for (int t = 0; t < trucksQty; t++)
           {
               trucksInParse[t] = user.Get<int>("truck" + t);
           }
           for (int h = 0; h < housesQty; h++)
           {
               housesInParse[h] = user.Get<int>("house" + h);
           }
           StartCoroutine(GetUserDataQuestion());
           print("Este usuario ha jugado antes");
        }
        else
        {
            // No earlier data exists, so the login button is enabled and its label shows the
            // stored player name after "Presione ".
            UIButton loginButton = GameObject.Find("LoginButton").GetComponent<UIButton>();
            loginButton.isEnabled = true;
            UILabel textLoginButton = loginButton.transform.Find("LoginLabel").GetComponent<UILabel>();
            textLoginButton.text = "Presione ";
            textLoginButton.text += PlayerPrefs.GetString("PlayerName");
            // Turning the UIButton component off and on re-runs its OnDisable and OnEnable.
            loginButton.enabled = false;
            loginButton.enabled = true;
            SecureTruckQty();
            SendMessage("ActivateLoginMenu");
        }
}

//Actualiza los datos de Parse a las variables de Memoria persistente
public IEnumerator GetUserDataQuestion()
{
    // Writes the *InParse fields into PlayerPrefs using the same truck and house rules as
    // GetUserData, but iterates up to trucksQty and housesQty.
    print("GetUserDataQuestion");
    int t = 0;
    int h = 0;

    PlayerPrefs.SetInt("money", moneyInParse);
    PlayerPrefs.SetInt("points", pointsInParse);
    PlayerPrefs.SetString("license", licenseInParse);
    PlayerPrefs.SetString("PlayerName", nameInParse);

    while (t < trucksQty)
    {
        if (trucksInParse[t] >= 0)
        {
            PlayerPrefs.SetInt("truck" + t + "buyed", 1);
            PlayerPrefs.SetFloat("truck" + t + "km", trucksInParse[t]);
            if (!PlayerPrefs.HasKey("health" + t))
            {
                PlayerPrefs.SetInt("health" + t, 50);
                PlayerPrefs.SetFloat("fuel" + t, UnityEngine.Random.Range(500, 600));
                PlayerPrefs.SetString("SpawnPointTruck" + t, "home");
            }
        }
        else
        {
            PlayerPrefs.SetInt("truck" + t + "buyed", -1);
            PlayerPrefs.DeleteKey("truck" + t + "km");
            if (PlayerPrefs.HasKey("health" + t))
            {
                PlayerPrefs.DeleteKey("health" + t);
                PlayerPrefs.DeleteKey("fuel" + t);
                PlayerPrefs.DeleteKey("SpawnPointTruck" + t);
            }
        }
        t++;
        yield return new WaitForEndOfFrame();
    }

    while (h < housesQty)
    {
        if (housesInParse[h] == 1)
        {
            PlayerPrefs.SetInt("house" + h, 1);
        }
        h++;
        yield return new WaitForEndOfFrame();
    }

    // Marks the question as answered and reloads Menu so the restored PlayerPrefs are read.
    PlayerPrefs.SetInt("ParseQuestion", 1);
    PlayerPrefs.Save();
    Application.LoadLevel("Menu");
}

//Asigna el id al Label:
public void SetId()
{
    // Outside Menu neither branch matches, so the label is left unchanged.
    if (ParseUser.CurrentUser != null && Application.loadedLevelName=="Menu")
    {
        UILabel labelId = GameObject.Find("LabelId").GetComponent<UILabel>();
        labelId.text = "User Id: " + ParseUser.CurrentUser.ObjectId;
    }
    else if (Application.loadedLevelName=="Menu" && ParseUser.CurrentUser == null)
    {
        UILabel labelId = GameObject.Find("LabelId").GetComponent<UILabel>();
        labelId.text = "User Id: -";
    }
}

public void LogoutFromParse()
{
    // The logout Task is not awaited, so the method returns before the logout has finished.
    ParseUser.LogOutAsync();
}

public void SecureTruckQty()
{
    // Stores the manual counts that the listeners later compare with the reported counts.
    PlayerPrefs.SetInt("ManualTruckQty", manualTruckQty);
    PlayerPrefs.SetInt("ManualHouseQty", manualHouseQty);
    PlayerPrefs.Save();
}

}
