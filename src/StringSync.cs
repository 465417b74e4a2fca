/*
 * Shares one string between clients and hands it to the StringWatcher on the same GameObject.
 * StringSyncModel keeps the confirmed value in _myString and local edits in a change cache that
 * the getter prefers. Local sets fire myStringDidChange at once and are later sent by WriteLength
 * and Write, while Read fires the event only when no local change is pending. On model assignment,
 * the owning client writes its userPlatformFunctions.platform value into the model before the
 * watcher is updated and the component subscribes.
 */
using UnityEngine;
using Normal.Realtime;
using Normal.Realtime.Serialization;

// Synced String

[RealtimeModel]
public class StringSyncModel : IModel {
    /// <summary>
    /// Starts as "", so the watcher receives an empty string rather than null from a model with no
    /// value yet.
    /// </summary>
    [RealtimeProperty(1, true, true)] private string _myString = "";

    private LocalChangeCache<LocalCacheEntry> _cache;

    private struct LocalCacheEntry {
        public bool myStringSet;
        public string myString;
    }

    private enum PropertyID {
        MyString = 1,
    }

    public delegate void MyStringDidChange(StringSyncModel model, string value);
    public event MyStringDidChange myStringDidChange;

    public StringSyncModel() {
        _cache = new LocalChangeCache<LocalCacheEntry>();
    }

    public string myString {
        get {
            return _cache.LookForValueInCache(_myString, entry => entry.myStringSet, entry => entry.myString);
        }
        set {
            // String == compares contents, so assigning an equal string held in a different object
            // still returns early.
            if (value == myString)
                return;

            _cache.UpdateLocalCache(entry => {
                entry.myStringSet = true;
                entry.myString = value;
                return entry;
            });
            FireMyStringDidChange(value);
        }
    }

    public void FireMyStringDidChange(string value) {
        try {
            if (myStringDidChange != null)
                myStringDidChange(this, value);
        } catch (System.Exception exception) {
            Debug.LogException(exception);
        }
    }

    public int WriteLength(StreamContext context) {
        int length = 0;
        // Write's full-model branch sends _myString itself, so it relies on this call having moved
        // any cached local string into the field first.
        if (context.fullModel) {
            // Flatten the cache into the model before a full write
            _myString = myString;
            _cache.Clear();
            length += WriteStream.WriteStringLength((uint)PropertyID.MyString, _myString);
        } else if (context.reliableChannel) {
            LocalCacheEntry entry = _cache.localCache;
            // On the reliable channel only a locally set string is counted; unreliable delta
            // writes contribute 0.
            if (entry.myStringSet)
                length += WriteStream.WriteStringLength((uint)PropertyID.MyString, entry.myString);
        }
        return length;
    }

    public void Write(WriteStream stream, StreamContext context) {
        if (context.fullModel) {
            stream.WriteString((uint)PropertyID.MyString, _myString);
        } else if (context.reliableChannel) {
            LocalCacheEntry entry = _cache.localCache;
            if (entry.myStringSet) {
                // Records the pending string as in flight under context.updateID; a reliable delta
                // Read with that ID retires it.
                _cache.PushLocalCacheToInflight(context.updateID);
                stream.WriteString((uint)PropertyID.MyString, entry.myString);
            }
        }
    }

    public void Read(ReadStream stream, StreamContext context) {
        // Checked before the in-flight entry is removed, so while a local change is pending,
        // incoming strings are stored without firing, matching the getter, which still returns the
        // local one.
        bool myStringExistsInChangeCache = _cache.ValueExistsInCache(entry => entry.myStringSet, false);

        if (context.deltaUpdatesOnly && context.reliableChannel)
            _cache.RemoveUpdateFromInflight(context.updateID);

        uint propertyID;
        while (stream.ReadNextPropertyID(out propertyID)) {
            if (propertyID == (uint)PropertyID.MyString) {
                string previousValue = _myString;
                _myString = stream.ReadString();
                // Fires only when the received string differs from the previously stored one.
                if (!myStringExistsInChangeCache && _myString != previousValue)
                    FireMyStringDidChange(_myString);
            } else {
                stream.SkipProperty();
            }
        }
    }
}

[AddComponentMenu("RalroLor/Network/String Sync")]
public class StringSync : RealtimeComponent {
	public StringWatcher _StringWatcher;
    private StringSyncModel _model;
    public bool isModelNull;

    void Awake() {
        _StringWatcher = GetComponent<StringWatcher>();
    }

    void Update(){
        if (_model == null)
            isModelNull = true;
        else
            isModelNull = false;
    }

    private void UpdateString() {
        Debug.Log("Updating String");
        // Reads through the getter, so a locally set but unconfirmed string reaches the watcher.
        _StringWatcher.updateString(_model.myString);
    }

    public void SetMyString(string newString) {
        _model.myString = newString;
    }

    private void MyStringDidChange(StringSyncModel model, string value) {
        UpdateString();
    }

    private StringSyncModel model {
        set {
            if (_model != null) {
                _model.myStringDidChange -= MyStringDidChange;
            }

            _model = value;

            if (_model != null) {
                // The local setter fires before this component subscribes, so only the
                // UpdateString call that follows delivers the seeded platform string; non-owners
                // forward the value already in the model.
                if(GetComponent<RealtimeView>().isOwnedLocally)
                    _model.myString = GetComponent<userPlatformFunctions>().platform;
                UpdateString();
                _model.myStringDidChange += MyStringDidChange;    // Subscribe to changes
            }
        }
    }

}
