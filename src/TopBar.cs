/*
 * Shows the top bar with its title cleared, or hides it by deactivating its object.
 */
using TMPro;
using UnityEngine;

namespace Ivy
{
  [SingletonAttribute]
  public class TopBar : MonoBehaviour
  {
    public TextMeshProUGUI title;

    public void Show ()
    {
      title.text = "";
      gameObject.SetActive (true);
    }

    public void Hide ()
    {
      gameObject.SetActive (false);
    }
  }
}
