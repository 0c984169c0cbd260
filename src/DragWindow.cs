using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Lets the borderless window be dragged by pressing on this UI element.
/// </summary>
public class DragWindow : MonoBehaviour, IPointerDownHandler
{
    /// <summary>
    /// A native function from the "privedex" plugin. It must be present next to the Windows build,
    /// or the call throws DllNotFoundException.
    /// </summary>
    [DllImport("privedex", EntryPoint = "StartWindowDrag")]
    extern static void StartWindowDrag();

    // Mouse Event Define
    public void OnPointerDown(PointerEventData eventData)
    {
        if (Input.GetMouseButtonDown(0))
        {
            StartWindowDrag();
        }
    }
}
