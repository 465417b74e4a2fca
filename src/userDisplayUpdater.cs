/*
 * Writes received user information into the sibling TextMesh found at Awake.
 */
using UnityEngine;

public class userDisplayUpdater : MonoBehaviour {
	public TextMesh _textMesh;

	void Awake() {
		_textMesh = GetComponent<TextMesh>();
	}

	public void updateUserInfo(string info){
		_textMesh.text = info;
	}

}
