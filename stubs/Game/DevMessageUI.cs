// Stand-in for the game's DevMessageUI: the title screen's panel of developer messages. Offline
// there is no message, so the game hides the panel at Start and keeps its texts on the message.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public partial class DevMessageUI : MonoBehaviour
{
    public GameObject parent;
    public TextMeshProUGUI[] texts;
    public string message = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        parent.SetActive(!string.IsNullOrEmpty(message));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        foreach (TextMeshProUGUI text in texts) text.text = message;
    }
}
