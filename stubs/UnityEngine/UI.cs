// Stand-in for the Unity engine's UI, TextMeshPro and event types that src/ uses. Each change of
// a text or of a progress bar's fill is one line on the screen.
using System;
using UnityEngine;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData
    {
    }

    public interface IPointerDownHandler
    {
        void OnPointerDown(PointerEventData eventData);
    }
}

namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        private float fill = 1f;

        public float fillAmount
        {
            get
            {
                return fill;
            }
            set
            {
                if (fill != value)
                {
                    fill = value;
                    Console.WriteLine($"{gameObject.name}: {(int)(value * 100)}%");
                }
            }
        }
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : MonoBehaviour
    {
        private string content = "";

        public string text
        {
            get
            {
                return content;
            }
            set
            {
                if (content != value)
                {
                    content = value;
                    Console.WriteLine(gameObject.name + ": " + value.Replace("\n", " "));
                }
            }
        }
    }
}
