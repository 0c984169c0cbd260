/*
 * Holds shared version-check state and lets any thread post work through Enqueue, which Update
 * later runs on the main thread each frame, in queued order.
 */
using System;
using System.Collections.Concurrent;
using UnityEngine;

public class ProgressData
{
    public int Progress;
    public int TotalProgress;
    public string PatchData = "";
}

public class ModelManager : Singleton<ModelManager>
{
    public void Awake()
    {
    }   

    /// <summary>
    /// A concurrent queue, so Enqueue can be called off the main thread; Enqueue drops null actions
    /// before they reach it.
    /// </summary>
    readonly ConcurrentQueue<Action> _actions = new ConcurrentQueue<Action>();
    public void Enqueue(Action action)
    {
        if (action == null)
            return;
        _actions.Enqueue(action);
    }

    void Update()
    {
        while (_actions.TryDequeue(out Action action))
        {
            if (action != null)
            {
                action();
            }
        }
    }
    public Model<Root> LocalVersion = new Model<Root>();
    public Model<Root> DeviceVersion = new Model<Root>();
    public Model<VersionInfo> LocalVersionInfoDB = new Model<VersionInfo>();
    public Model<VersionInfo> DeviceVersionInfoDB = new Model<VersionInfo>();
    public Model<bool> IsNetwork = new Model<bool>();
    public Model<ProgressData> ProgressData = new Model<ProgressData>();
}
