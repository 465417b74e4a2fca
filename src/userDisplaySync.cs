using UnityEngine;
using Normal.Realtime;

// Synced user information

[RealtimeModel]
public partial class userDisplaySyncModel {
    /// <summary>
    /// Marked partial so the Normcore model generator can add the userInformation accessor and its
    /// change event used below.
    /// </summary>
    [RealtimeProperty(1, true, true)] private string _userInformation = "";
}

[AddComponentMenu("RalroLor/Network/User Display Sync")]
public class userDisplaySync : RealtimeComponent {
	public userDisplayUpdater _userDisplayUpdater;
    private userDisplaySyncModel _model;
    public bool isModelNull;

    void Start() {
        _userDisplayUpdater = GetComponent<userDisplayUpdater>();
    }

    void Update(){
        if (_model == null) {
            isModelNull = true;
        }else{
            isModelNull = false;
        }
    }

    private void UpdateUserInfo() {
        _userDisplayUpdater.updateUserInfo(_model.userInformation);
    }

    public void SetUserInfo(string newID) {
        // Throws if called before the model has been bound.
        _model.userInformation = newID;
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
                // The current value is applied on bind because joining a room with existing data
                // raises no change event.
                UpdateUserInfo();
                _model.userInformationDidChange += UserInformationDidChange;    // Subscribe to changes
            }
        }
    }
}
