// Stand-in for the NGUI widgets that ParseConsultas finds in the scene (NGUI is a Unity package no
// registry serves): plain components holding the state the script sets.
using UnityEngine;

public class UISprite : MonoBehaviour
{
}

public class UILabel : MonoBehaviour
{
    public string text = "";
}

public class UIButton : MonoBehaviour
{
    public bool isEnabled;
}
