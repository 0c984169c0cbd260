using UnityEngine;
using TMPro;

public class VersionText : MonoBehaviour
{
    public TextMeshProUGUI VersionTextLabel;

    // Start is called before the first frame update
    void Start()
    {
        // Shows the app version from the player settings next to the fixed title.
        VersionTextLabel.text = "PRIVEDEX Tool For SWAMI 7000i (Ver " + Application.version + ")";
    }
}
