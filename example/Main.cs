// The host's part, as the Unity scene and event system hold it: builds the scene, wires UIManager's
// serialized fields, runs the player loop, and turns typed lines into what a person does: a click
// on a shown button (update, reupdate, stop, finish), escape, and drag (a press on the title bar).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

// Unity loads a native plugin from the player's plugins; here the one DragWindow imports is the
// stand-in library built beside the player.
NativeLibrary.SetDllImportResolver(typeof(DragWindow).Assembly, (name, assembly, searchPath) => NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "libwindowplugin.so")));

GameObject titleBar = new GameObject("TitleBar");
titleBar.AddComponent<RemoveTitleBar>();
titleBar.AddComponent<VersionText>().VersionTextLabel = new GameObject("VersionText").AddComponent<TextMeshProUGUI>();
DragWindow dragWindow = titleBar.AddComponent<DragWindow>();

// The canvas is shown only once its fields are wired, as a loaded scene is.
GameObject canvas = new GameObject("Canvas");
canvas.SetActive(false);
UIManager uiManager = canvas.AddComponent<UIManager>();
foreach (string field in new[] { "FirmwareVerText", "IMGVerText", "CourseVerText", "InfoText" })
{
    Wire(field, new GameObject(field).AddComponent<TextMeshProUGUI>());
}
foreach (string field in new[] { "UpdateButton", "ReUpdateButton", "DisUpdateButton", "StopButton", "FinishButton", "FinishCenterButton", "Top" })
{
    Wire(field, new GameObject(field));
}
Wire("ProgressBar", new GameObject("ProgressBar").AddComponent<Image>());
canvas.SetActive(true);

var buttons = new (string typed, string field, Action onClick)[]
{
    ("update", "UpdateButton", uiManager.OnClickUpdate),
    ("reupdate", "ReUpdateButton", uiManager.OnClickReUpdate),
    ("stop", "StopButton", uiManager.OnClickStop),
    ("finish", "FinishButton", uiManager.OnClickQuit),
    ("finish", "FinishCenterButton", uiManager.OnClickQuit),
};

ConcurrentQueue<string> typedLines = new ConcurrentQueue<string>();
new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null)
    {
        typedLines.Enqueue(line.Trim().ToLowerInvariant());
    }
}) { IsBackground = true }.Start();

PlayerLoop.Run(() =>
{
    while (typedLines.TryDequeue(out string typed))
    {
        if (typed == "escape")
        {
            Input.PressKey(KeyCode.Escape);
        }
        else if (typed == "drag")
        {
            Input.PressMouseButton(0);
            dragWindow.OnPointerDown(new PointerEventData());
        }
        else
        {
            var shown = Array.Find(buttons, button => button.typed == typed && Field<GameObject>(button.field).activeSelf);
            if (shown.onClick != null)
            {
                shown.onClick();
            }
            else
            {
                Console.WriteLine("No shown button: " + typed);
            }
        }
    }
});

void Wire(string field, object value)
{
    typeof(UIManager).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(uiManager, value);
}

T Field<T>(string field)
{
    return (T)typeof(UIManager).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(uiManager);
}
