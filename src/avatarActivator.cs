using UnityEngine;

public class avatarActivator : MonoBehaviour {
	public GameObject[] avatars;

	public void updateAvatar(string avatarID){
		// Only the avatar named by the ID stays active; an empty or unknown ID leaves none.
		foreach (GameObject avatar in avatars)
			avatar.SetActive(avatar.name == avatarID);
	}

}
