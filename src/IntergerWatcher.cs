/*
 * Holds the latest synced integer, starting at -1, and raises intUpdated after storing each new
 * value.
 */
using UnityEngine;
using UnityEngine.Events;

public class IntergerWatcher : MonoBehaviour  {
	public UnityEvent intUpdated;
	public int myInt = -1;
	
	public void updateInteger(int newInt){
		myInt = newInt;
		intUpdated.Invoke();
	}

}
