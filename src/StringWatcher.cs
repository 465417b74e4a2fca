/*
 * Holds the latest synced string, starting as "", and raises stringUpdated only after storing it,
 * so listeners read the new value.
 */
using UnityEngine;
using UnityEngine.Events;

public class StringWatcher : MonoBehaviour  {
	public UnityEvent stringUpdated;
	public string myString = "";
	
	public void updateString(string newString){
		myString = newString;
		stringUpdated.Invoke();
	}

}
