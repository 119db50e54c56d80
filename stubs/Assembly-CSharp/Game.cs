// Stand-in for the game's Assembly-CSharp.dll: a card's CardInfo and the main menu's handler.
using UnityEngine;

public class CardInfo : MonoBehaviour { }

public class MainMenuHandler : MonoBehaviour
{
    public static MainMenuHandler instance;

    private void Awake() => instance = this;
}
