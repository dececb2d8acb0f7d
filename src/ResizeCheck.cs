/*
 * Raises OnResize whenever Unity reports this RectTransform's dimensions changed.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Ivy
{
	public class ResizeCheck : MonoBehaviour
	{
		public UnityEvent OnResize = new UnityEvent();

		void OnRectTransformDimensionsChange()
		{
			OnResize.Invoke();
		}
	}
}
