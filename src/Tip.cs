/*
 * Places a message tip at a target object by briefly parenting it there, then moving it under ui
 * and activating it; Hide deactivates it.
 */
using UnityEngine;
using TMPro;

namespace Ivy
{
  [SingletonAttribute]
  public class Tip : MonoBehaviour
  {
    public GameObject ui;

    public void Show (GameObject go, string message)
    {
      transform.GetChild (0).GetComponent<TextMeshProUGUI>().text = message;
      gameObject.transform.SetParent (go.transform, false);
      Invoke ("ResetParent", 0.1f);
    }

    public void ResetParent ()
    {
      // Passing true keeps the world position the tip took under the target while it moves back
      // under ui.
      gameObject.transform.SetParent (ui.transform, true);
      gameObject.SetActive (true);
    }

    public void Hide (GameObject go)
    {
      // A tip hidden within 0.1 s of Show must not come back.
      CancelInvoke ("ResetParent");
      gameObject.SetActive (false);
    }
  }
}
