/*
 * Holds the latest presenter name and raises presenterUpdated each time newPresenter stores one.
 */
using UnityEngine;
using UnityEngine.Events;

public class presentationSyncUpdater : MonoBehaviour {
	public UnityEvent presenterUpdated;
	public string presenter = "";

	public void newPresenter(string newPresenter){
		presenter = newPresenter;
		presenterUpdated.Invoke();
	}

}
