/*
 * Shares an avatar identifier string between clients and passes it to the avatarActivator on the
 * same GameObject. AvatarSyncModel keeps the confirmed value in _avatarID and a local change cache
 * whose value wins in the getter. Local sets fire avatarIDDidChange at once, WriteLength and Write
 * send them, and Read fires the event only when no local change is pending. AvatarSync subscribes
 * when a model is assigned and forwards both the value present at that moment and every later
 * change to updateAvatar.
 */
using UnityEngine;
using Normal.Realtime;
using Normal.Realtime.Serialization;

// Sync gameobject state

[RealtimeModel]
public class AvatarSyncModel : IModel {
    /// <summary>
    /// Starts as an empty string, so a model that has neither received nor set a value reports ""
    /// rather than null.
    /// </summary>
    [RealtimeProperty(1, true, true)] private string _avatarID = "";

    private LocalChangeCache<LocalCacheEntry> _cache;

    private struct LocalCacheEntry {
        public bool avatarIDSet;
        public string avatarID;
    }

    private enum PropertyID {
        AvatarID = 1,
    }

    public delegate void AvatarIDDidChange(AvatarSyncModel model, string value);
    public event AvatarIDDidChange avatarIDDidChange;

    public AvatarSyncModel() {
        _cache = new LocalChangeCache<LocalCacheEntry>();
    }

    public string avatarID {
        get {
            return _cache.LookForValueInCache(_avatarID, entry => entry.avatarIDSet, entry => entry.avatarID);
        }
        set {
            // A repeated value returns before the cache is touched, so setting the current ID
            // sends nothing and notifies no one.
            if (value == avatarID)
                return;

            _cache.UpdateLocalCache(entry => {
                entry.avatarIDSet = true;
                entry.avatarID = value;
                return entry;
            });
            // Lets local subscribers see the new ID before any network round trip.
            FireAvatarIDDidChange(value);
        }
    }

    public void FireAvatarIDDidChange(string value) {
        try {
            if (avatarIDDidChange != null)
                avatarIDDidChange(this, value);
        } catch (System.Exception exception) {
            Debug.LogException(exception);
        }
    }

    public int WriteLength(StreamContext context) {
        int length = 0;
        // Write's full-model branch sends _avatarID directly, so this call must come first for the
        // same context to fold a pending local ID into the field.
        if (context.fullModel) {
            // Flatten the cache into the model before a full write
            _avatarID = avatarID;
            _cache.Clear();
            length += WriteStream.WriteStringLength((uint)PropertyID.AvatarID, _avatarID);
        } else if (context.reliableChannel) {
            LocalCacheEntry entry = _cache.localCache;
            // With no locally set ID cached, a delta write adds nothing and the length stays 0.
            if (entry.avatarIDSet)
                length += WriteStream.WriteStringLength((uint)PropertyID.AvatarID, entry.avatarID);
        }
        return length;
    }

    public void Write(WriteStream stream, StreamContext context) {
        if (context.fullModel) {
            stream.WriteString((uint)PropertyID.AvatarID, _avatarID);
        } else if (context.reliableChannel) {
            LocalCacheEntry entry = _cache.localCache;
            if (entry.avatarIDSet) {
                // Moves the pending ID into the in-flight set under context.updateID; a reliable
                // delta Read carrying that ID removes it.
                _cache.PushLocalCacheToInflight(context.updateID);
                stream.WriteString((uint)PropertyID.AvatarID, entry.avatarID);
            }
        }
    }

    public void Read(ReadStream stream, StreamContext context) {
        // Sampled before RemoveUpdateFromInflight; while it is true, remote IDs are stored
        // silently, because the getter still yields the local one.
        bool avatarIDExistsInChangeCache = _cache.ValueExistsInCache(entry => entry.avatarIDSet, false);

        if (context.deltaUpdatesOnly && context.reliableChannel)
            _cache.RemoveUpdateFromInflight(context.updateID);

        uint propertyID;
        while (stream.ReadNextPropertyID(out propertyID)) {
            if (propertyID == (uint)PropertyID.AvatarID) {
                string previousValue = _avatarID;
                _avatarID = stream.ReadString();
                if (!avatarIDExistsInChangeCache && _avatarID != previousValue)
                    FireAvatarIDDidChange(_avatarID);
            } else {
                stream.SkipProperty();
            }
        }
    }
}

[AddComponentMenu("RalroLor/Network/Avatar Sync")]
public class AvatarSync : RealtimeComponent {
    public avatarActivator _avatarActivator;
    private AvatarSyncModel _model;
    public bool isModelNull;

    void Awake() {
        // Looked up on the same GameObject; UpdateAvatarID calls into it on every change.
        _avatarActivator = GetComponent<avatarActivator>();
    }

    void Update(){
        if (_model == null)
            isModelNull = true;
        else
            isModelNull = false;
    }

    private void UpdateAvatarID() {
        // Forwards whatever the getter returns, including the initial "" from a fresh model.
        _avatarActivator.updateAvatar(_model.avatarID);
    }

    public void SetAvatarID(string newID) {
        _model.avatarID = newID;
    }

    private void AvatarIDDidChange(AvatarSyncModel model, string value) {
        UpdateAvatarID();
    }

    private AvatarSyncModel model {
        set {
            if (_model != null) {
                _model.avatarIDDidChange -= AvatarIDDidChange;
            }

            _model = value;

            if (_model != null) {
                // Called before subscribing, so the activator receives the current ID once even if
                // it never changes.
                UpdateAvatarID();
                _model.avatarIDDidChange += AvatarIDDidChange;    // Subscribe to changes
            }
        }
    }
}
