/*
 * Spins its UI element clockwise at 250 degrees per second and resets the rotation when enabled or
 * disabled.
 */
using UnityEngine;

namespace Ivy
{
    public class Spinner : MonoBehaviour
    {
        private RectTransform imageRect;

        private void Awake()
        {
            imageRect = GetComponent<RectTransform>();
        }

        private void OnEnable()
        {
            imageRect.localRotation = Quaternion.identity;
        }

        private void OnDisable()
        {
            imageRect.localRotation = Quaternion.identity;
        }

        private void Update()
        {
            // Subtracting from the z angle each frame turns the element clockwise, scaled by frame
            // time so the speed does not depend on frame rate.
            imageRect.localRotation = Quaternion.Euler(imageRect.localEulerAngles - Vector3.forward * 250 * Time.deltaTime);
        }
    }
}
