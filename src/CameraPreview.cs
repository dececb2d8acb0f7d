/*
 * Creates the WebCamTexture only on the first enable and keeps it, so each later enable restarts
 * the same camera texture.
 */
using UnityEngine;

namespace Core
{
    /// <summary>
    /// Runs the camera while the component is enabled.
    /// </summary>
    public class CameraPreview : MonoBehaviour
    {
        /// <summary>
        /// Stays null until the first OnEnable; disabling only stops it and never releases it.
        /// </summary>
        protected WebCamTexture camTexture;

        protected virtual void OnEnable()
        {
            if (camTexture == null)
            {
                camTexture = new WebCamTexture();
            }
            camTexture.Play();
        }

        protected virtual void OnDisable()
        {
            if (camTexture != null)
            {
                camTexture.Stop();
            }
        }
    }
}
