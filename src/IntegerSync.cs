/*
 * Shares one integer between clients and hands it to the IntergerWatcher on the same GameObject.
 * IntegerSyncModel keeps the confirmed value in _myInt and local edits in a change cache that the
 * getter prefers, and it sends the value as a 32-bit varint. When a model is assigned, the client
 * that owns the view first writes its shopItemController's current index into the model. The
 * watcher is then updated and the component subscribes to later changes.
 */
using UnityEngine;
using Normal.Realtime;
using Normal.Realtime.Serialization;

// Synced Integer

[RealtimeModel]
public class IntegerSyncModel : IModel {
    /// <summary>
    /// Confirmed value, starting at 0 until a Read or a full-model WriteLength replaces it.
    /// </summary>
    [RealtimeProperty(1, true, true)] private int _myInt = 0;

    private LocalChangeCache<LocalCacheEntry> _cache;

    private struct LocalCacheEntry {
        public bool myIntSet;
        public int myInt;
    }

    private enum PropertyID {
        MyInt = 1,
    }

    public delegate void MyIntDidChange(IntegerSyncModel model, int value);
    public event MyIntDidChange myIntDidChange;

    public IntegerSyncModel() {
        _cache = new LocalChangeCache<LocalCacheEntry>();
    }

    public int myInt {
        get {
            return _cache.LookForValueInCache(_myInt, entry => entry.myIntSet, entry => entry.myInt);
        }
        set {
            // Equal values return early, so setting 5 when the getter already gives 5 neither
            // caches nor fires.
            if (value == myInt)
                return;

            _cache.UpdateLocalCache(entry => {
                entry.myIntSet = true;
                entry.myInt = value;
                return entry;
            });
            FireMyIntDidChange(value);
        }
    }

    public void FireMyIntDidChange(int value) {
        try {
            if (myIntDidChange != null)
                myIntDidChange(this, value);
        } catch (System.Exception exception) {
            Debug.LogException(exception);
        }
    }

    public int WriteLength(StreamContext context) {
        int length = 0;
        // The full-model branch of Write reads _myInt directly, so it depends on this call having
        // first folded the cached value into the field.
        if (context.fullModel) {
            // Flatten the cache into the model before a full write
            _myInt = myInt;
            _cache.Clear();
            // The int is reinterpreted as uint for the varint, and Read casts it back; for
            // example, -1 goes out as 4294967295 and returns as -1.
            length += WriteStream.WriteVarint32Length((uint)PropertyID.MyInt, (uint)_myInt);
        } else if (context.reliableChannel) {
            LocalCacheEntry entry = _cache.localCache;
            // Only a locally set value is counted for a reliable delta write; otherwise the length
            // stays 0.
            if (entry.myIntSet)
                length += WriteStream.WriteVarint32Length((uint)PropertyID.MyInt, (uint)entry.myInt);
        }
        return length;
    }

    public void Write(WriteStream stream, StreamContext context) {
        if (context.fullModel) {
            stream.WriteVarint32((uint)PropertyID.MyInt, (uint)_myInt);
        } else if (context.reliableChannel) {
            LocalCacheEntry entry = _cache.localCache;
            if (entry.myIntSet) {
                // Registers the pending value as in flight under context.updateID before writing
                // it, so the matching Read can clear it.
                _cache.PushLocalCacheToInflight(context.updateID);
                stream.WriteVarint32((uint)PropertyID.MyInt, (uint)entry.myInt);
            }
        }
    }

    public void Read(ReadStream stream, StreamContext context) {
        // Taken before this update's in-flight entry is cleared, so a pending local change
        // suppresses the event for the incoming value.
        bool myIntExistsInChangeCache = _cache.ValueExistsInCache(entry => entry.myIntSet, false);

        if (context.deltaUpdatesOnly && context.reliableChannel)
            _cache.RemoveUpdateFromInflight(context.updateID);

        uint propertyID;
        while (stream.ReadNextPropertyID(out propertyID)) {
            if (propertyID == (uint)PropertyID.MyInt) {
                int previousValue = _myInt;
                _myInt = (int)stream.ReadVarint32();
                // The event fires only when the decoded value differs from the stored one, so
                // receiving 7 over 7 is silent.
                if (!myIntExistsInChangeCache && _myInt != previousValue)
                    FireMyIntDidChange(_myInt);
            } else {
                stream.SkipProperty();
            }
        }
    }
}

[AddComponentMenu("RalroLor/Network/Integer Sync")]
public class IntegerSync : RealtimeComponent {
	public IntergerWatcher _integerWatcher;
    private IntegerSyncModel _model;
    public bool isModelNull;

    void Awake() {
        _integerWatcher = GetComponent<IntergerWatcher>();
    }

    void Update(){
        if (_model == null)
            isModelNull = true;
        else
            isModelNull = false;
    }

    private void UpdateInteger() {
        Debug.Log("Updating Integer");
        // Reads through the getter, so the watcher receives a locally set value even before it is
        // confirmed.
        _integerWatcher.updateInteger(_model.myInt);
    }

    public void SetMyInt(int newInt) {
        _model.myInt = newInt;
    }

    private void MyIntDidChange(IntegerSyncModel model, int value) {
        UpdateInteger();
    }

    private IntegerSyncModel model {
        set {
            if (_model != null) {
                _model.myIntDidChange -= MyIntDidChange;
            }

            _model = value;

            if (_model != null) {
                // Only the owning client seeds the value. Its setter fires myIntDidChange before
                // this component subscribes, so the explicit UpdateInteger call is what delivers
                // the value to the watcher. Other clients pass on the value already in the model.
                if(GetComponent<RealtimeView>().isOwnedLocally)
                    _model.myInt = GetComponent<shopItemController>().curShopItemIndex;
                UpdateInteger();
                _model.myIntDidChange += MyIntDidChange;    // Subscribe to changes
            }
        }
    }
}
