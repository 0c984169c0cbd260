/*
 * Holds one value of T and notifies UpdateAction listeners whenever it is set or refreshed.
 */
using UnityEngine;
using UnityEngine.Events;

public class Model<T> where T : new()
{
    private T data = new T();
    public UnityAction<T> UpdateAction;
    bool IsLock;
    public T Get()
    {
        return data;
    }
    public void Set(T _data)
    {
        // A Set made by a listener during notification is dropped and logged.
        if (IsLock)
        {
            Debug.LogError("UpdateError:" + typeof(T).FullName);
            IsLock = false;
            return;
        }
        IsLock = true;
        data = _data;
        UpdateAction?.Invoke(data);
        IsLock = false;
    }

    public void Update()
    {
        UpdateAction?.Invoke(data);
    }
}
