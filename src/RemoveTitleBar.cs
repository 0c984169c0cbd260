/*
 * On Start, sets a windowed resolution from the inspector width and height.
 */
using UnityEngine;

public class RemoveTitleBar : MonoBehaviour
{
    public int windowWidth = 764;
    public int windowHeight = 538;

    private void Start()
    {
        Screen.SetResolution(windowWidth, windowHeight, false);
    }
}
