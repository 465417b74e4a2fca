/*
 * Reports the running platform's RuntimePlatform name as a string, such as LinuxPlayer.
 */
using UnityEngine;

public class userPlatformFunctions : MonoBehaviour {
	public string platform {
		get { return Application.platform.ToString(); }
	}

}
