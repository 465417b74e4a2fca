using UnityEngine;

public class shopItemController : MonoBehaviour {
	// The shop item that this user has chosen.
	public int curShopItemIndex;

}
