/*
 * Shares a user information string between clients and passes it to the userDisplayUpdater on the
 * same GameObject. userDisplaySyncModel is split over two partial declarations, one with the
 * attributed field and one with the change cache, event and serialization. Local sets update the
 * cache and fire userInformationDidChange at once, WriteLength and Write send them, and Read fires
 * the event only when no local change is pending. userDisplaySync subscribes when its model is
 * assigned and forwards the current value and each change.
 */
using UnityEngine;
using Normal.Realtime;
using Normal.Realtime.Serialization;

// Synced user information

[RealtimeModel]
public partial class userDisplaySyncModel {
    /// <summary>
    /// The confirmed field declared here is read and written by the other partial declaration's
    /// getter, WriteLength and Read.
    /// </summary>
    [RealtimeProperty(1, true, true)] private string _userInformation = "";
}

public partial class userDisplaySyncModel : IModel {
    /// <summary>
    /// Holds user information set on this client until a full-model WriteLength folds it into
    /// _userInformation.
    /// </summary>
    private LocalChangeCache<LocalCacheEntry> _cache;

    private struct LocalCacheEntry {
        public bool userInformationSet;
        public string userInformation;
    }

    private enum PropertyID {
        UserInformation = 1,
    }

    public delegate void UserInformationDidChange(userDisplaySyncModel model, string value);
    public event UserInformationDidChange userInformationDidChange;

    public userDisplaySyncModel() {
        _cache = new LocalChangeCache<LocalCacheEntry>();
    }

    public string userInformation {
        get {
            // Returns the cached local string when userInformationSet is true and the confirmed
            // field otherwise.
            return _cache.LookForValueInCache(_userInformation, entry => entry.userInformationSet, entry => entry.userInformation);
        }
        set {
            // Equal strings return early, so resending the same text causes no cache entry and no
            // event.
            if (value == userInformation)
                return;

            _cache.UpdateLocalCache(entry => {
                entry.userInformationSet = true;
                entry.userInformation = value;
                return entry;
            });
            FireUserInformationDidChange(value);
        }
    }

    public void FireUserInformationDidChange(string value) {
        try {
            if (userInformationDidChange != null)
                userInformationDidChange(this, value);
        } catch (System.Exception exception) {
            Debug.LogException(exception);
        }
    }

    public int WriteLength(StreamContext context) {
        int length = 0;
        // Because Write's full-model branch sends _userInformation directly, this call must run
        // first for the same context to move a pending local value into it.
        if (context.fullModel) {
            // Flatten the cache into the model before a full write
            _userInformation = userInformation;
            _cache.Clear();
            length += WriteStream.WriteStringLength((uint)PropertyID.UserInformation, _userInformation);
        } else if (context.reliableChannel) {
            LocalCacheEntry entry = _cache.localCache;
            // Only locally set information is counted for a reliable delta write; otherwise the
            // result is 0.
            if (entry.userInformationSet)
                length += WriteStream.WriteStringLength((uint)PropertyID.UserInformation, entry.userInformation);
        }
        return length;
    }

    public void Write(WriteStream stream, StreamContext context) {
        if (context.fullModel) {
            stream.WriteString((uint)PropertyID.UserInformation, _userInformation);
        } else if (context.reliableChannel) {
            LocalCacheEntry entry = _cache.localCache;
            if (entry.userInformationSet) {
                // Registers the pending value as in flight under context.updateID before writing,
                // so a reliable delta Read with that ID can clear it.
                _cache.PushLocalCacheToInflight(context.updateID);
                stream.WriteString((uint)PropertyID.UserInformation, entry.userInformation);
            }
        }
    }

    public void Read(ReadStream stream, StreamContext context) {
        // Read before the in-flight entry is removed, so a pending local value suppresses events
        // for incoming strings that the getter would not return.
        bool userInformationExistsInChangeCache = _cache.ValueExistsInCache(entry => entry.userInformationSet, false);

        if (context.deltaUpdatesOnly && context.reliableChannel)
            _cache.RemoveUpdateFromInflight(context.updateID);

        uint propertyID;
        while (stream.ReadNextPropertyID(out propertyID)) {
            if (propertyID == (uint)PropertyID.UserInformation) {
                string previousValue = _userInformation;
                _userInformation = stream.ReadString();
                // Fires only when the received text differs from what was stored, for example "a"
                // replacing "b".
                if (!userInformationExistsInChangeCache && _userInformation != previousValue)
                    FireUserInformationDidChange(_userInformation);
            } else {
                stream.SkipProperty();
            }
        }
    }
}

[AddComponentMenu("RalroLor/Network/User Display Sync")]
public class userDisplaySync : RealtimeComponent {
	public userDisplayUpdater _userDisplayUpdater;
    private userDisplaySyncModel _model;
    public bool isModelNull;

    void Awake() {
        _userDisplayUpdater = GetComponent<userDisplayUpdater>();
    }

    void Update(){
        // Mirrors whether a model is assigned, refreshed once per frame.
        if (_model == null) {
            isModelNull = true;
        }else{
            isModelNull = false;
        }
    }

    private void UpdateUserInfo() {
        // Forwards the getter's value, so a local unconfirmed string reaches the updater.
        _userDisplayUpdater.updateUserInfo(_model.userInformation);
    }

    public void SetUserInfo(string newUserInfo) {
        _model.userInformation = newUserInfo;
    }

    private void UserInformationDidChange(userDisplaySyncModel model, string value) {
        UpdateUserInfo();
    }

    private userDisplaySyncModel model {
        set {
            if (_model != null) {
                _model.userInformationDidChange -= UserInformationDidChange;
            }

            _model = value;

            if (_model != null) {
                // Pushes the current value once before subscribing, because the event reports only
                // later changes.
                UpdateUserInfo();
                _model.userInformationDidChange += UserInformationDidChange;    // Subscribe to changes
            }
        }
    }
}
