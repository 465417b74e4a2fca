/*
 * Keeps the name of an animation clip in step across clients and plays that clip on the Animation
 * component of the same GameObject. The model stores the confirmed value in _animClipName and
 * keeps values set on this client in a local change cache, which its getter prefers. Local sets
 * fire the change event at once, WriteLength and then Write send them, and Read fires the event
 * only when no local change is pending. The component subscribes to that event when its model is
 * assigned and plays the clip on each change.
 */
using UnityEngine;
using Normal.Realtime;
using Normal.Realtime.Serialization;

// Sync animation state for our gameobject

[RealtimeModel]
public class avatarHandAnimationSyncModel : IModel {
    /// <summary>
    /// Confirmed value, set by Read and by a full-model WriteLength; local edits stay in _cache
    /// until one of those folds them in.
    /// </summary>
    [RealtimeProperty(1, true, true)] private string _animClipName;

    private LocalChangeCache<LocalCacheEntry> _cache;

    private struct LocalCacheEntry {
        public bool animClipNameSet;
        public string animClipName;
    }

    private enum PropertyID {
        AnimClipName = 1,
    }

    public delegate void AnimClipNameDidChange(avatarHandAnimationSyncModel model, string value);
    public event AnimClipNameDidChange animClipNameDidChange;

    public avatarHandAnimationSyncModel() {
        _cache = new LocalChangeCache<LocalCacheEntry>();
    }

    public string animClipName {
        get {
            // The confirmed field is passed as the fallback along with the flag check and the
            // selector, so the result is the cached local name when animClipNameSet is true and
            // _animClipName otherwise.
            return _cache.LookForValueInCache(_animClipName, entry => entry.animClipNameSet, entry => entry.animClipName);
        }
        set {
            // Compares against the getter, so setting "wave" while it already returns "wave"
            // records nothing and fires no event.
            if (value == animClipName)
                return;

            _cache.UpdateLocalCache(entry => {
                entry.animClipNameSet = true;
                entry.animClipName = value;
                return entry;
            });
            // Fired right away so local listeners react without waiting for the change to come
            // back over the network.
            FireAnimClipNameDidChange(value);
        }
    }

    public void FireAnimClipNameDidChange(string value) {
        // Handler exceptions are logged, not rethrown, so a failing subscriber cannot abort the
        // setter or a Read loop.
        try {
            if (animClipNameDidChange != null)
                animClipNameDidChange(this, value);
        } catch (System.Exception exception) {
            Debug.LogException(exception);
        }
    }

    public int WriteLength(StreamContext context) {
        int length = 0;
        // The full-model branch of Write sends _animClipName itself, so Write relies on this call
        // running first with the same context to move any cached name into the field.
        if (context.fullModel) {
            // Flatten the cache into the model before a full write
            _animClipName = animClipName;
            _cache.Clear();
            length += WriteStream.WriteStringLength((uint)PropertyID.AnimClipName, _animClipName);
        } else if (context.reliableChannel) {
            // Delta writes send only a name set on this client, and only on the reliable channel;
            // every other case adds 0.
            LocalCacheEntry entry = _cache.localCache;
            if (entry.animClipNameSet)
                length += WriteStream.WriteStringLength((uint)PropertyID.AnimClipName, entry.animClipName);
        }
        return length;
    }

    public void Write(WriteStream stream, StreamContext context) {
        if (context.fullModel) {
            stream.WriteString((uint)PropertyID.AnimClipName, _animClipName);
        } else if (context.reliableChannel) {
            LocalCacheEntry entry = _cache.localCache;
            if (entry.animClipNameSet) {
                // Marks the cached change as in flight under this updateID so that a later Read
                // with the same ID can retire it.
                _cache.PushLocalCacheToInflight(context.updateID);
                stream.WriteString((uint)PropertyID.AnimClipName, entry.animClipName);
            }
        }
    }

    public void Read(ReadStream stream, StreamContext context) {
        // Sampled before the in-flight entry is removed, so a change made here still counts: the
        // incoming name is stored without an event, because the getter would go on returning the
        // local name.
        bool animClipNameExistsInChangeCache = _cache.ValueExistsInCache(entry => entry.animClipNameSet, false);

        if (context.deltaUpdatesOnly && context.reliableChannel)
            _cache.RemoveUpdateFromInflight(context.updateID);

        uint propertyID;
        while (stream.ReadNextPropertyID(out propertyID)) {
            if (propertyID == (uint)PropertyID.AnimClipName) {
                string previousValue = _animClipName;
                _animClipName = stream.ReadString();
                if (!animClipNameExistsInChangeCache && _animClipName != previousValue)
                    FireAnimClipNameDidChange(_animClipName);
            } else {
                // Unknown property IDs are skipped so the loop stays aligned with the stream.
                stream.SkipProperty();
            }
        }
    }
}

[AddComponentMenu("RalroLor/Network/Avatar Hand Sync")]
public class avatarHandAnimationSync : RealtimeComponent {
    public Animation _avatarAnimation;
    private avatarHandAnimationSyncModel _model;
    public bool isModelNull;

    void Awake() {
        // Replaces whatever was assigned to _avatarAnimation before Awake with the component found
        // on this GameObject.
        _avatarAnimation = GetComponent<Animation>();
    }

    void Update(){
        // Refreshed every frame, so isModelNull trails a model change by at most one frame.
        if (_model == null)
            isModelNull = true;
        else
            isModelNull = false;
    }

    private void UpdateAvatarAnimName() {
        // Skips null, empty and whitespace-only names; for example "  " trims to "", so Play is
        // not called.
        if (_model != null && _model.animClipName != null && _model.animClipName.Trim() != "") {
            _avatarAnimation.Play(_model.animClipName);
        }
    }

    public void SetAvatarAnimName(string newAnimName) {
        // Goes through the model setter, which caches the name and fires animClipNameDidChange, so
        // the clip plays here before it is sent.
        _model.animClipName = newAnimName;
    }

    private void AnimClipNameDidChange(avatarHandAnimationSyncModel model, string value) {
        UpdateAvatarAnimName();
    }

    private avatarHandAnimationSyncModel model {
        set {
            // Unsubscribing from the old model first stops its events from driving this component
            // after the swap.
            if (_model != null) {
                _model.animClipNameDidChange -= AnimClipNameDidChange;
            }

            _model = value;

            if (_model != null) {
                // Plays the current name once on assignment, because the event only reports later
                // changes.
                UpdateAvatarAnimName();
                _model.animClipNameDidChange += AnimClipNameDidChange;    // Subscribe to changes
            }
        }
    }
}
