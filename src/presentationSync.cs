/*
 * Shares the current presenter string between clients and passes it to the presentationSyncUpdater
 * on the same GameObject. presentationSyncModel keeps the confirmed value in _presenter and local
 * edits in a change cache that the getter prefers. A local set fires presenterDidChange at once
 * and is later sent through WriteLength and Write, while Read fires the event for remote values
 * only when no local change is pending. presentationSync subscribes on model assignment and
 * forwards each change to newPresenter.
 */
using UnityEngine;
using Normal.Realtime;
using Normal.Realtime.Serialization;

// Synced presenter

[RealtimeModel]
public class presentationSyncModel : IModel {
    /// <summary>
    /// Empty until a value arrives or is set, so newPresenter receives "" rather than null on first
    /// assignment.
    /// </summary>
    [RealtimeProperty(1, true, true)] private string _presenter = "";

    private LocalChangeCache<LocalCacheEntry> _cache;

    private struct LocalCacheEntry {
        public bool presenterSet;
        public string presenter;
    }

    private enum PropertyID {
        Presenter = 1,
    }

    public delegate void PresenterDidChange(presentationSyncModel model, string value);
    public event PresenterDidChange presenterDidChange;

    public presentationSyncModel() {
        _cache = new LocalChangeCache<LocalCacheEntry>();
    }

    public string presenter {
        get {
            return _cache.LookForValueInCache(_presenter, entry => entry.presenterSet, entry => entry.presenter);
        }
        set {
            // A presenter equal to the current one is ignored, so nothing is cached, sent or
            // announced.
            if (value == presenter)
                return;

            _cache.UpdateLocalCache(entry => {
                entry.presenterSet = true;
                entry.presenter = value;
                return entry;
            });
            // Fires before any network write, so the local updater learns of the new presenter
            // immediately.
            FirePresenterDidChange(value);
        }
    }

    public void FirePresenterDidChange(string value) {
        try {
            if (presenterDidChange != null)
                presenterDidChange(this, value);
        } catch (System.Exception exception) {
            Debug.LogException(exception);
        }
    }

    public int WriteLength(StreamContext context) {
        int length = 0;
        // Write sends _presenter in the full-model case, so this call must come first for the same
        // context to fold any cached presenter into the field.
        if (context.fullModel) {
            // Flatten the cache into the model before a full write
            _presenter = presenter;
            _cache.Clear();
            length += WriteStream.WriteStringLength((uint)PropertyID.Presenter, _presenter);
        } else if (context.reliableChannel) {
            LocalCacheEntry entry = _cache.localCache;
            // Delta writes count only a presenter set locally; on the unreliable channel nothing
            // is added.
            if (entry.presenterSet)
                length += WriteStream.WriteStringLength((uint)PropertyID.Presenter, entry.presenter);
        }
        return length;
    }

    public void Write(WriteStream stream, StreamContext context) {
        if (context.fullModel) {
            stream.WriteString((uint)PropertyID.Presenter, _presenter);
        } else if (context.reliableChannel) {
            LocalCacheEntry entry = _cache.localCache;
            if (entry.presenterSet) {
                // Puts the pending presenter in flight under context.updateID so the matching
                // reliable delta Read can remove it.
                _cache.PushLocalCacheToInflight(context.updateID);
                stream.WriteString((uint)PropertyID.Presenter, entry.presenter);
            }
        }
    }

    public void Read(ReadStream stream, StreamContext context) {
        // Captured before the in-flight entry is removed; while a local presenter is pending,
        // remote values are stored silently, because the getter still returns the local one.
        bool presenterExistsInChangeCache = _cache.ValueExistsInCache(entry => entry.presenterSet, false);

        if (context.deltaUpdatesOnly && context.reliableChannel)
            _cache.RemoveUpdateFromInflight(context.updateID);

        uint propertyID;
        while (stream.ReadNextPropertyID(out propertyID)) {
            if (propertyID == (uint)PropertyID.Presenter) {
                string previousValue = _presenter;
                _presenter = stream.ReadString();
                if (!presenterExistsInChangeCache && _presenter != previousValue)
                    FirePresenterDidChange(_presenter);
            } else {
                // Any other property ID is skipped so reading can continue past it.
                stream.SkipProperty();
            }
        }
    }
}

[AddComponentMenu("RalroLor/Network/Presentation Sync")]
public class presentationSync : RealtimeComponent {
	public presentationSyncUpdater _presentationSyncUpdater;
    private presentationSyncModel _model;
    public bool isModelNull;

    void Awake() {
        _presentationSyncUpdater = GetComponent<presentationSyncUpdater>();
    }

    void Update(){
        if (_model == null)
            isModelNull = true;
        else
            isModelNull = false;
    }

    private void UpdateCurrentPresenter() {
        // Passes the getter's value, which is the local pending presenter when one exists.
        _presentationSyncUpdater.newPresenter(_model.presenter);
    }

    public void SetCurPresenter(string newPresenter) {
        _model.presenter = newPresenter;
    }

    private void PresenterDidChange(presentationSyncModel model, string value) {
        UpdateCurrentPresenter();
    }

    private presentationSyncModel model {
        set {
            if (_model != null) {
                _model.presenterDidChange -= PresenterDidChange;
            }

            _model = value;

            if (_model != null) {
                // Runs once before subscribing so the updater reflects the presenter already held
                // by the model.
                UpdateCurrentPresenter();
                _model.presenterDidChange += PresenterDidChange;    // Subscribe to changes
            }
        }
    }
}
